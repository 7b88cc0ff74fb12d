using System;
using System.Collections.Generic;
using System.Globalization;

namespace Core.SyncLogic
{
    /// <summary>
    /// An export package unpacked in RootFolder: its database, its Preload folder and the
    /// manifest's details. CreationTimestamp is the creation date as ISO 8601 local time, which
    /// reads back the same whatever the culture.
    /// </summary>
    public class SynchPackage
    {
        public SynchPackage(string rootFolder, Version storageVersion, Version applicationVersion, DateTime creationDate, List<SyncDataType> contents)
        {
            RootFolder = rootFolder;
            StorageVersion = storageVersion;
            ApplicationVersion = applicationVersion;
            CreationTimestamp = creationDate.ToString("s", CultureInfo.InvariantCulture);
            Contents = contents;
        }

        public Version ApplicationVersion { get; set; }
        public List<SyncDataType> Contents { get; set; }
        public string CreationTimestamp { get; set; }
        public double DiskSizeMb { get; set; }
        public int HistorySize { get; set; }
        public int PlaylistSize { get; set; }
        public int ShortlistSize { get; set; }
        public string RootFolder { get; set; }
        public Version StorageVersion { get; set; }
    }
}
