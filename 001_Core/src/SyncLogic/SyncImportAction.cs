namespace Core.SyncLogic
{
    /// <summary>
    /// One kind of data to import from a package and how to write it.
    /// </summary>
    public class SyncImportAction
    {
        public SyncDataType DataType { get; set; }
        public SynchWriteAction WriteAction { get; set; }
    }
}
