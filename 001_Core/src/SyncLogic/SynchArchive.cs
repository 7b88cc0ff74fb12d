namespace Core.SyncLogic
{
    /// <summary>
    /// A package zipped into one file, as written by an export and read by an import.
    /// </summary>
    public class SynchArchive
    {
        public string Path { get; set; }
    }
}
