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

namespace Core.AutoSync
{
    public static class AutoSyncManager
    {
        public delegate void AutoSyncPollStartedEventHandler();
        public delegate void AutoSyncPollFinishedEventHandler();
        public delegate void AutoSyncPollErrorEventHandler(Core.MessageType type, string message);
        public delegate void LocalQueueChangedEventHandler(int count);
        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;
        public static event LocalQueueChangedEventHandler LocalQueueChanged;
        public static int LocalQueueCount { get; set; }
        public static void Initialise(Core.ApplicationLogic applicationLogic, DLL_Settings settings, Core.IEnvironmentSettings environmentSettings) { throw new NotImplementedException(); }
        public static void Cleanup() { throw new NotImplementedException(); }
        public static bool CatchupIsOn() { throw new NotImplementedException(); }
        public static void Catchup(bool on) { throw new NotImplementedException(); }
        public static void ClearLocalQueue() { throw new NotImplementedException(); }
        public static void CollectDataToSendToOtherDevices(Core.DatasourceManager datasourceManager, Core.TrackListManager playlistManager, Core.TrackListManager shortlistManager) { throw new NotImplementedException(); }
        public static void PollChanges(int playlistCapacity, int shortlistCapacity, bool trackListsAreDisplayingView) { throw new NotImplementedException(); }
        public static bool PollInProgress() { throw new NotImplementedException(); }
        public static void SendGetDataFromAnotherDeviceRequest() { throw new NotImplementedException(); }
        public static void RecordCustomEvent(string eventName) { throw new NotImplementedException(); }
        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings settings) { throw new NotImplementedException(); }
        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes) { throw new NotImplementedException(); }
        public static void RecordTrackAddedToList(DLL_Track track, TrackListType list) { throw new NotImplementedException(); }
        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType list) { throw new NotImplementedException(); }
        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType list) { throw new NotImplementedException(); }
        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType list) { throw new NotImplementedException(); }
        public static void RecordTrackMarkedListened(DLL_Track track) { throw new NotImplementedException(); }
        public static void RecordTrackMarkedNotListened(DLL_Track track) { throw new NotImplementedException(); }
    }
}
