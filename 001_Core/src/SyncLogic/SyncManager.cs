namespace Core.SyncLogic
{
    public static class SyncManager
    {
        /// <summary>
        /// True while a sync runs; long loads and writes then stop when the job is cancelled.
        /// </summary>
        public static bool SynchInProgress { get; set; }
    }
}
