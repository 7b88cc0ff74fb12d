namespace Core.SyncLogic
{
    /// <summary>
    /// A kind of data in an export package. The names are written into the package's manifest
    /// and read back by name, so a name must never change.
    /// </summary>
    public enum SyncDataType
    {
        Playlist,
        Shortlist,
        History,
        Filters,
        Settings,
        Preload
    }
}
