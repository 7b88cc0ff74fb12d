namespace Core
{
    /// <summary>
    /// Runs the one background job at a time. Only what DataAccessManager needs is here so far.
    /// </summary>
    public static class BackgroundJobManager
    {
        private static volatile bool _stopPending;

        /// <summary>
        /// True once the running job has been asked to stop.
        /// </summary>
        public static bool StopIsPending()
        {
            return _stopPending;
        }
    }
}
