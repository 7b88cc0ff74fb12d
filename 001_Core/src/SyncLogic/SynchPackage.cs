// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;
using APICommon.ActionTracking;
using APICommon.InAppMessaging;
using APICommon.TrackDatasourceConfig;
using APICommon.Devices;

namespace Core.SyncLogic
{
    public class SynchPackage
    {
        public SynchPackage(string rootFolder, Version storageVersion, Version applicationVersion, DateTime creationDate, List<SyncDataType> contents) { }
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
