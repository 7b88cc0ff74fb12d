namespace Core.SyncLogic
{
    /// <summary>
    /// How imported data meets the local data: Overwrite replaces it, Merge adds to it.
    /// </summary>
    public enum SynchWriteAction
    {
        Overwrite,
        Merge
    }
}
