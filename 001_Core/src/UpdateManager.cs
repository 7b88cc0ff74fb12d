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

namespace Core
{
    public class UpdateManager
    {
        public UpdateManager(ConfigurationHelper configurationHelper, IEnvironmentSettings environmentSettings) { }
        public static string PackageUrl;
        public string UpdateTargetFileSystemPath { get; set; }
        public string InstallUpdate() { throw new NotImplementedException(); }
        public bool IsUpdateSaveLocationValid(string path) { throw new NotImplementedException(); }
        public bool IsVersionChecked() { throw new NotImplementedException(); }
        public void PrepareUpdate(string localFilePath) { throw new NotImplementedException(); }
        public bool UpdateIsAvailable() { throw new NotImplementedException(); }
    }
}
