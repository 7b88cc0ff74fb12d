using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// What the host program tells Core about where it runs: its folders and paths, its limits and
    /// the settings it locks. The program implements it and hands it to ApplicationLogic.
    /// </summary>
    public interface IEnvironmentSettings
    {
        /// <summary>
        /// The folder of the database, the logs and the other data files.
        /// </summary>
        string ApplicationDataPath { get; }

        /// <summary>
        /// The program's folder, holding core.logging.xml and the what's-new file; null skips the
        /// logging set-up.
        /// </summary>
        string ApplicationInstallPath { get; }

        /// <summary>
        /// The folder application reports are written to before they are sent.
        /// </summary>
        string ApplicationReportPath { get; }

        int AutoSyncPollIntervalSeconds { get; }

        /// <summary>
        /// True when the database may be used by timers while a background job runs.
        /// </summary>
        bool ConcurrentDatabaseCalls { get; }

        string CoverArtDirectory { get; }
        int ExchangeRateStaleThesholdDays { get; }

        /// <summary>
        /// Files or folders left by older versions, removed during housekeeping.
        /// </summary>
        List<string> LegacyCleanupPaths { get; }

        List<LockedAppSetting> LockedAppSettings { get; }
        int MaxGetLatestDays { get; }
        int MinGetLatestDays { get; }
        int MaxSearchResults { get; }
        int MaxTracklistItems { get; }
        int MinDiskSpaceAllowedInMB { get; }
        string PlatformIdentifier { get; }

        /// <summary>
        /// The folder preloaded previews are saved in; null or empty turns preloading off.
        /// </summary>
        string PreloadDirectory { get; }

        /// <summary>
        /// Where a downloaded update is saved; a file left there is deleted at start-up.
        /// </summary>
        string TempAppUpdateFilePath { get; }
    }
}
