using System;

namespace Core
{
    /// <summary>
    /// The player failed to load or start a preview; the player's own error is the inner
    /// exception.
    /// </summary>
    public class MediaPlayerException : Exception
    {
        public MediaPlayerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
