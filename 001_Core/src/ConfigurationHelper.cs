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
    public class ConfigurationHelper
    {
        public static string sConfigurationPath;
        public static string WhatsNewFilePath;
        public static void SetConfigurationPath(string path) { throw new NotImplementedException(); }
        public static void SetApplicationInstallPath(string path) { throw new NotImplementedException(); }
        public static void SetApplicationReportLocation(string path) { throw new NotImplementedException(); }
        public string GetPlaylistStoragePath() { throw new NotImplementedException(); }
        public string GetShortlistStoragePath() { throw new NotImplementedException(); }
        public Dictionary<string, DLL_Track> LoadLegacyTrackList(string storagePath) { throw new NotImplementedException(); }
        public Dictionary<string, DLL_ListenedTrack> LoadTrackHistory() { throw new NotImplementedException(); }
        public bool LegacyTrackHistoryExists() { throw new NotImplementedException(); }
        public bool LegacyPlaylistExists() { throw new NotImplementedException(); }
        public bool LegacyShortlistExists() { throw new NotImplementedException(); }
        public bool LegacySettingsExists() { throw new NotImplementedException(); }
        public bool LegacyLastFetchTimesExists() { throw new NotImplementedException(); }
        public bool LegacySupressedGenresExists() { throw new NotImplementedException(); }
        public bool LegacyFiltersExists() { throw new NotImplementedException(); }
        public DLL_Settings GetLegacyApplicationSettings() { throw new NotImplementedException(); }
        public SerializableDictionary<string, DateTime> GetLegacyLastFetchTimes() { throw new NotImplementedException(); }
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetLegacySupressedGenres() { throw new NotImplementedException(); }
        public List<DLL_Filter> GetLegacyFilters() { throw new NotImplementedException(); }
        public void RemoveLegacyTrackHistory() { throw new NotImplementedException(); }
        public void RemoveLegacyPlaylist() { throw new NotImplementedException(); }
        public void RemoveLegacyShortlist() { throw new NotImplementedException(); }
        public void RemoveLegacySettings() { throw new NotImplementedException(); }
        public void RemoveLegacyLastFetchTimes() { throw new NotImplementedException(); }
        public void RemoveLegacySupressedGenres() { throw new NotImplementedException(); }
        public void RemoveLegacyFilters() { throw new NotImplementedException(); }
    }
}
