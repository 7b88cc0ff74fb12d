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
        // PLACEHOLDER members
        public static string JobName { get; set; }
        public static void MarkToStop() { throw new System.NotImplementedException(); }
        public static bool IsProcessing(bool unknownFlag) { throw new System.NotImplementedException(); }
        public static void StartJob(System.Threading.ThreadStart job, string jobName, string label, bool showCancel) { throw new System.NotImplementedException(); }
        public static void StartJob(System.Threading.ThreadStart job, string label, bool showCancel = false) { throw new System.NotImplementedException(); }
        public static void ShowJobFinished() { throw new System.NotImplementedException(); }
        public static void Pause(int milliseconds = 0) { throw new System.NotImplementedException(); }
        public static void CleanupJob() { throw new System.NotImplementedException(); }
        public static void UpdateGUIForJobState(string message, int progress, bool showCancel) { throw new System.NotImplementedException(); }
    }
}
