/*
 * Turns an exception and its chain of inner exceptions into one line of text, optionally preceded
 * by a message and followed by the outermost stack trace. The three shorter overloads forward to
 * the four-argument form with a null message or a true flag.
 */
using System;
using System.Text;

namespace APICommon.Common
{
    public static class ErrorHandler
    {
        public static string ExtractExceptionInfo(Exception exception)
        {
            return ExtractExceptionInfo(exception, null, true);
        }

        public static string ExtractExceptionInfo(Exception exception, bool includeStackTrace)
        {
            return ExtractExceptionInfo(exception, null, includeStackTrace);
        }

        public static string ExtractExceptionInfo(Exception exception, string message)
        {
            return ExtractExceptionInfo(exception, message, true);
        }

        /// <summary>
        /// The message, then each exception of the chain with its type, and the outer stack trace
        /// when asked for.
        /// </summary>
        public static string ExtractExceptionInfo(Exception exception, string message, bool includeStackTrace)
        {
            var info = new StringBuilder();
            if (!string.IsNullOrEmpty(message))
            {
                info.Append(message).Append(' ');
            }
            // Follows InnerException until it is null. Example: an outer Exception wrapping an
            // IOException gives "[Exception: outer][IOException: inner]". A null exception gives
            // just the message.
            for (var current = exception; current != null; current = current.InnerException)
            {
                info.AppendFormat("[{0}: {1}]", current.GetType().Name, current.Message);
            }
            // Only the outermost exception's stack trace is appended, and only if one was
            // recorded.
            if (includeStackTrace && exception != null && exception.StackTrace != null)
            {
                info.Append(Environment.NewLine).Append(exception.StackTrace);
            }
            return info.ToString();
        }
    }
}
