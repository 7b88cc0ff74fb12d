using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using APICommon;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Asks the vendor API for the latest version once per run; when it is newer, ApplicationLogic
    /// downloads its package from PackageUrl to UpdateTargetFileSystemPath, and InstallUpdate
    /// starts it when the application closes.
    /// </summary>
    public class UpdateManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string PackageUrl;

        private readonly IEnvironmentSettings _environmentSettings;
        private bool _versionChecked;

        public string UpdateTargetFileSystemPath { get; set; }

        public UpdateManager(ConfigurationHelper configurationHelper, IEnvironmentSettings environmentSettings)
        {
            _environmentSettings = environmentSettings;
        }

        public bool IsVersionChecked()
        {
            return _versionChecked;
        }

        /// <summary>
        /// Whether the vendor API has a newer version than this one; throws when the call fails.
        /// </summary>
        public bool UpdateIsAvailable()
        {
            var currentVersion = ApplicationLogic.GetCodeVersion();
            var request = new UpdateCheckRequest
            {
                PlatformIdentifier = _environmentSettings.PlatformIdentifier,
                CurrentVersion = currentVersion.ToString()
            };

            var response = ApiUtils.Post<UpdateCheckRequest, UpdateCheckResponse>("CheckForUpdate", request);
            _versionChecked = true;

            LogWriter.Info("Latest version [" + response.LatestVersion + "] current version [" + currentVersion + "]");

            if (!String.IsNullOrEmpty(response.LatestVersion) && new Version(response.LatestVersion).CompareTo(currentVersion) > 0)
            {
                PackageUrl = response.PackageUrl;
                return true;
            }

            return false;
        }

        public bool IsUpdateSaveLocationValid(string path)
        {
            return !String.IsNullOrEmpty(path) && Utils.EnsureDirectoryExists(Path.GetDirectoryName(path));
        }

        public void PrepareUpdate(string localFilePath)
        {
            UpdateTargetFileSystemPath = localFilePath;
        }

        /// <summary>
        /// Starts the downloaded package; returns what went wrong, or null.
        /// </summary>
        public string InstallUpdate()
        {
            if (String.IsNullOrEmpty(UpdateTargetFileSystemPath) || !File.Exists(UpdateTargetFileSystemPath))
            {
                return "The update has not been downloaded, please check for updates again";
            }

            try
            {
                LogWriter.Info("Starting update [" + UpdateTargetFileSystemPath + "]");
                Process.Start(new ProcessStartInfo(UpdateTargetFileSystemPath) { UseShellExecute = true });
                return null;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed starting update [" + UpdateTargetFileSystemPath + "]", false));
                return "The update could not be started: " + e.Message;
            }
        }
    }
}
