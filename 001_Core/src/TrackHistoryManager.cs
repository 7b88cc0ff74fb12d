/*
 * Keeps the record of tracks the user has listened to. Adding, removing, checking and counting go
 * straight to DataAccessManager on each call. Cleanup there drops entries outside a fixed 180-day
 * window. History held by ConfigurationHelper in its legacy form is read once in the constructor
 * and kept in memory; GetLegacyTrackHistory hands it out, and no other member here reads it.
 */
using System;
using System.Collections.Generic;
using APICommon.Common;
using log4net;
using System.Reflection;

namespace Core
{
    public class TrackHistoryManager
    {
        protected static readonly ILog ObjLogging = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This empty dictionary is replaced in the constructor by whatever LoadTrackHistory
        /// returns.
        /// </summary>
        private readonly Dictionary<string, DLL_ListenedTrack> _oLegacyListenedTracks = new Dictionary<string, DLL_ListenedTrack>();
        private readonly ConfigurationHelper _oConfHelper;
        private readonly DataAccessManager _oDataAccessManager;

        private const int DaysToRetainHistory = 180;

        public TrackHistoryManager(ConfigurationHelper setConfigurationHelper, DataAccessManager setDataAccessManager)
        {
            _oConfHelper = setConfigurationHelper;
            _oDataAccessManager = setDataAccessManager;

            // Loaded before the debug lines below, which read its Count.
            _oLegacyListenedTracks = _oConfHelper.LoadTrackHistory();

            ObjLogging.Debug("[" + _oLegacyListenedTracks.Count + "] tracks loaded into history from LEGACY storage");
            ObjLogging.Debug("[" + _oDataAccessManager.GetTrackHistoryCount() + "] tracks in history");
            ObjLogging.Debug("Days to retain history [" + DaysToRetainHistory + "]");
        }

        public int GetListenedTrackCount()
        {
            return _oDataAccessManager.GetTrackHistoryCount();
        }

        public Dictionary<string, DLL_ListenedTrack> GetLegacyTrackHistory()
        {
            return _oLegacyListenedTracks;
        }

        /// <summary>
        /// DateTime.MinValue stands for an empty history, so callers can compare dates without a
        /// null check.
        /// </summary>
        public DateTime GetOldestHistoryTrackDate()
        {
            var trackHistoryItem = _oDataAccessManager.GetOldestHistoryTrack();
            if (trackHistoryItem == null)
            {
                return DateTime.MinValue;
            }
            return trackHistoryItem.DateAdded;
        }

        public bool AddTrackToHistory(DLL_Track oTrackToAdd)
        {
            var returnValue = _oDataAccessManager.AddTrackToHistory(oTrackToAdd);
            ObjLogging.Debug("Added [" + returnValue + "] track [" + oTrackToAdd.Title + "] [" + oTrackToAdd.Artist + "] to history");
            return returnValue;
        }

        public bool RemoveTrackFromHistory(DLL_Track oTrackToRemove)
        {
            // An id below zero is taken as not found, so no removal is attempted and false is
            // returned.
            var trackHistoryId = _oDataAccessManager.GetTrackHistoryId(oTrackToRemove);
            if (trackHistoryId > -1)
            {
                var returnValue = _oDataAccessManager.RemoveTrackFromHistoryById(trackHistoryId);
                ObjLogging.Debug("Removed [" + returnValue + "] track [" + oTrackToRemove.Title + "] [" + oTrackToRemove.Artist + "] from history");
                return returnValue;
            }
            return false;
        }

        public bool TrackInHistory(DLL_Track trackToCompare)
        {
            // A null track is reported as not in history without asking the data layer.
            if (trackToCompare != null)
            {
                ObjLogging.Debug("Checking history for track [" + trackToCompare.Title + "] [" + trackToCompare.Artist + "]");
                if (_oDataAccessManager.TrackInHistory(trackToCompare))
                {
                    ObjLogging.Debug("In history");
                    return true;
                }
                ObjLogging.Debug("Not in history");
            }
            return false;
        }

        public void CleanupTrackHistory()
        {
            // The cutoff is local DateTime.Now minus 180 days, and CleanUpTrackHistory decides
            // which entries that date removes.
            _oDataAccessManager.CleanUpTrackHistory(DateTime.Now.AddDays(-DaysToRetainHistory));
        }

        
    }
}
