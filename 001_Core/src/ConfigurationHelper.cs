using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// The configuration, install and report paths, and the files older versions kept their data
    /// in before the database. Those legacy files lie in the configuration path as XML written by
    /// SerializerHelper (a list or the history as a SerializableDictionary, the settings as
    /// DLL_Settings, the filters as a List of DLL_Filter); StorageMigrator moves them into the
    /// database and then removes them.
    /// </summary>
    public class ConfigurationHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string WhatsNewFileName = "whatsnew.txt";

        private const string LegacyPlaylistFileName = "playlist.xml";
        private const string LegacyShortlistFileName = "shortlist.xml";
        private const string LegacyTrackHistoryFileName = "trackhistory.xml";
        private const string LegacySettingsFileName = "settings.xml";
        private const string LegacyLastFetchTimesFileName = "lastfetchtimes.xml";
        private const string LegacySupressedGenresFileName = "supressedgenres.xml";
        private const string LegacyFiltersFileName = "filters.xml";

        public static string sConfigurationPath;
        public static string sApplicationInstallPath;

        /// <summary>
        /// The what's-new text shipped in the install path.
        /// </summary>
        public static string WhatsNewFilePath;

        /// <summary>
        /// The folder of the database, logs and legacy files; it is created when missing.
        /// </summary>
        public static void SetConfigurationPath(string path)
        {
            sConfigurationPath = path;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static void SetApplicationInstallPath(string path)
        {
            sApplicationInstallPath = path;
            WhatsNewFilePath = path == null ? null : Path.Combine(path, WhatsNewFileName);
        }

        public static void SetApplicationReportLocation(string path)
        {
            Utils.ApplicationReportLocation = path;
        }

        public string GetPlaylistStoragePath()
        {
            return GetLegacyFilePath(LegacyPlaylistFileName);
        }

        public string GetShortlistStoragePath()
        {
            return GetLegacyFilePath(LegacyShortlistFileName);
        }

        /// <summary>
        /// The tracks of a legacy list file, keyed as stored; empty when there is no file or it
        /// can't be read.
        /// </summary>
        public Dictionary<string, DLL_Track> LoadLegacyTrackList(string storagePath)
        {
            return LoadLegacyFile(storagePath, new SerializableDictionary<string, DLL_Track>());
        }

        /// <summary>
        /// The entries of the legacy track history file; empty when there is none.
        /// </summary>
        public Dictionary<string, DLL_ListenedTrack> LoadTrackHistory()
        {
            return LoadLegacyFile(GetLegacyFilePath(LegacyTrackHistoryFileName), new SerializableDictionary<string, DLL_ListenedTrack>());
        }

        public bool LegacyTrackHistoryExists()
        {
            return File.Exists(GetLegacyFilePath(LegacyTrackHistoryFileName));
        }

        public bool LegacyPlaylistExists()
        {
            return File.Exists(GetPlaylistStoragePath());
        }

        public bool LegacyShortlistExists()
        {
            return File.Exists(GetShortlistStoragePath());
        }

        public bool LegacySettingsExists()
        {
            return File.Exists(GetLegacyFilePath(LegacySettingsFileName));
        }

        public bool LegacyLastFetchTimesExists()
        {
            return File.Exists(GetLegacyFilePath(LegacyLastFetchTimesFileName));
        }

        public bool LegacySupressedGenresExists()
        {
            return File.Exists(GetLegacyFilePath(LegacySupressedGenresFileName));
        }

        public bool LegacyFiltersExists()
        {
            return File.Exists(GetLegacyFilePath(LegacyFiltersFileName));
        }

        public DLL_Settings GetLegacyApplicationSettings()
        {
            return ReadLegacyFile<DLL_Settings>(GetLegacyFilePath(LegacySettingsFileName));
        }

        public SerializableDictionary<string, DateTime> GetLegacyLastFetchTimes()
        {
            return ReadLegacyFile<SerializableDictionary<string, DateTime>>(GetLegacyFilePath(LegacyLastFetchTimesFileName));
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetLegacySupressedGenres()
        {
            return ReadLegacyFile<SerializableDictionary<string, SerializableDictionary<string, bool>>>(GetLegacyFilePath(LegacySupressedGenresFileName));
        }

        public List<DLL_Filter> GetLegacyFilters()
        {
            return ReadLegacyFile<List<DLL_Filter>>(GetLegacyFilePath(LegacyFiltersFileName));
        }

        public void RemoveLegacyTrackHistory()
        {
            RemoveLegacyFile(GetLegacyFilePath(LegacyTrackHistoryFileName));
        }

        public void RemoveLegacyPlaylist()
        {
            RemoveLegacyFile(GetPlaylistStoragePath());
        }

        public void RemoveLegacyShortlist()
        {
            RemoveLegacyFile(GetShortlistStoragePath());
        }

        public void RemoveLegacySettings()
        {
            RemoveLegacyFile(GetLegacyFilePath(LegacySettingsFileName));
        }

        public void RemoveLegacyLastFetchTimes()
        {
            RemoveLegacyFile(GetLegacyFilePath(LegacyLastFetchTimesFileName));
        }

        public void RemoveLegacySupressedGenres()
        {
            RemoveLegacyFile(GetLegacyFilePath(LegacySupressedGenresFileName));
        }

        public void RemoveLegacyFilters()
        {
            RemoveLegacyFile(GetLegacyFilePath(LegacyFiltersFileName));
        }

        private static string GetLegacyFilePath(string fileName)
        {
            return Path.Combine(sConfigurationPath, fileName);
        }

        /// <summary>
        /// The file's XML read as a T; throws when it can't be read, so that a migration step
        /// fails and keeps the file.
        /// </summary>
        private static T ReadLegacyFile<T>(string path)
        {
            LogWriter.Debug("Reading legacy file [" + path + "]");
            return SerializerHelper.DeserializeFromXml<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// The file's XML read as a T; whenEmpty when there is no file or it can't be read, as the
        /// track lists and history load it while the program starts.
        /// </summary>
        private static T LoadLegacyFile<T>(string path, T whenEmpty)
        {
            if (!File.Exists(path))
            {
                return whenEmpty;
            }

            try
            {
                LogWriter.Debug("Loading legacy file [" + path + "]");
                return SerializerHelper.DeserializeFromXml<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading legacy file [" + path + "]", false));
            }

            return whenEmpty;
        }

        private static void RemoveLegacyFile(string path)
        {
            LogWriter.Debug("Removing legacy file [" + path + "]");
            File.Delete(path);
        }
    }
}
