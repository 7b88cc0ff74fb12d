/*
 * Declares exceptions for a page fetch that failed, which keeps the URL, and for a sync failure,
 * plus a result object for sending a crash report.
 */
using System;

namespace APICommon.Common
{
    /// <summary>
    /// A store page could not be fetched.
    /// </summary>
    [Serializable]
    public class ContentFetchException : Exception
    {
        public string URL { get; set; }

        /// <summary>
        /// Passing innerException to the base keeps the original cause in the chain that
        /// ErrorHandler walks.
        /// </summary>
        public ContentFetchException(string message, string url, Exception innerException)
            : base(message, innerException)
        {
            URL = url;
        }
    }

    [Serializable]
    public class SyncException : Exception
    {
        public SyncException(string message) : base(message)
        {
        }
    }

    public class SendCrashReportResult
    {
        public bool Successful { get; set; }
        public string Message { get; set; }
    }
}
