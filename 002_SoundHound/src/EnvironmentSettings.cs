/*
 * Settles where the program's data lives and supplies its fixed limits. The constructor picks the
 * data folder once and makes sure it exists; every path property is built from that folder on each
 * get, and the limit properties are constants. Because the folder is fixed in the constructor,
 * changing the environment variable afterwards has no effect on an existing instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core;

namespace SoundHound
{
    /// <summary>
    /// Where the program keeps its data: a Trackhunter folder in the user's application-data
    /// folder, or the folder named by the SOUNDHOUND_DATA environment variable when it is set (as
    /// tests and run.sh do). The limits are the program's own constants.
    /// </summary>
    public class EnvironmentSettings : IEnvironmentSettings
    {
        public const string DataFolderVariable = "SOUNDHOUND_DATA";

        private readonly string _dataPath;

        public EnvironmentSettings()
        {
            _dataPath = Environment.GetEnvironmentVariable(DataFolderVariable);
            // An empty value counts as unset, so a variable set to "" still falls back to the
            // folder under application data.
            if (String.IsNullOrEmpty(_dataPath))
            {
                _dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Trackhunter");
            }

            // Creates the folder and any missing parent folders, and does nothing when it already
            // exists. The reports, coverart and preloads subfolders named below are not created
            // here.
            Directory.CreateDirectory(_dataPath);
        }

        public string ApplicationDataPath { get { return _dataPath; } }

        public string ApplicationInstallPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Each path is combined on every get, so with a data folder of C:\data this gives
        /// C:\data\reports.
        /// </summary>
        public string ApplicationReportPath { get { return Path.Combine(_dataPath, "reports"); } }

        public int AutoSyncPollIntervalSeconds { get { return 60; } }

        public bool ConcurrentDatabaseCalls { get { return false; } }

        public string CoverArtDirectory { get { return Path.Combine(_dataPath, "coverart"); } }

        public int ExchangeRateStaleThesholdDays { get { return 7; } }

        /// <summary>
        /// Each get builds a new empty list, so items a caller adds are never seen by the next
        /// caller.
        /// </summary>
        public List<string> LegacyCleanupPaths { get { return new List<string>(); } }

        public List<LockedAppSetting> LockedAppSettings { get { return new List<LockedAppSetting>(); } }

        public int MaxGetLatestDays { get { return 60; } }

        /// <summary>
        /// Together with MaxGetLatestDays this gives the range 1 to 60.
        /// </summary>
        public int MinGetLatestDays { get { return 1; } }

        public int MaxSearchResults { get { return 200; } }

        public int MaxTracklistItems { get { return 10000; } }

        public int MinDiskSpaceAllowedInMB { get { return 500; } }

        public string PlatformIdentifier { get { return "Windows"; } }

        public string PreloadDirectory { get { return Path.Combine(_dataPath, "preloads"); } }

        public string TempAppUpdateFilePath { get { return Path.Combine(_dataPath, "update.exe"); } }
    }
}
