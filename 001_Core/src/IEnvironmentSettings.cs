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
    public interface IEnvironmentSettings
    {
        string ApplicationDataPath { get; }
        string ApplicationInstallPath { get; }
        string ApplicationReportPath { get; }
        int AutoSyncPollIntervalSeconds { get; }
        bool ConcurrentDatabaseCalls { get; }
        string CoverArtDirectory { get; }
        int ExchangeRateStaleThesholdDays { get; }
        List<string> LegacyCleanupPaths { get; }
        List<LockedAppSetting> LockedAppSettings { get; }
        int MaxGetLatestDays { get; }
        int MinGetLatestDays { get; }
        int MaxSearchResults { get; }
        int MaxTracklistItems { get; }
        int MinDiskSpaceAllowedInMB { get; }
        string PlatformIdentifier { get; }
        string PreloadDirectory { get; }
        string TempAppUpdateFilePath { get; }
    }
}
