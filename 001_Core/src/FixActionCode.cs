namespace Core
{
    /// <summary>
    /// The fix that FixManager applied, reported with a message through FixActionEvent.
    /// </summary>
    public enum FixActionCode
    {
        ClearPreloads,
        ClearFilters,
        ResetLastFetchTimes,
        RepairDatabase,
        ResetDatabase
    }
}
