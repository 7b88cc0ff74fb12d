/*
 * Mirrors changes between the devices of one account. The Record methods turn local edits into
 * ActionSync actions saved through ActionManager, but only while AutoSync is active, and they keep
 * LocalQueueCount in step with the store under QueueLock. PollChanges is guarded by PollLock and
 * _pollInProgress. It drains the queue to AutoSync/SendChanges in batches of 100, then pulls
 * batches from AutoSync/GetChanges, deserialises each change's XML according to its code, and
 * applies it while shrinking a per-poll ListCapacity. Initialise must run before anything else.
 * Network and server failures in polls and data requests are caught and reported through
 * AutoSyncPollError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Common;
using Core.ActionTracking;
using log4net;
using Action = APICommon.ActionTracking.Action;

namespace Core.AutoSync
{
    /// <summary>
    /// Keeps the devices (application instances) of one account in step.
    ///
    /// While AutoSync is on, each local change is queued in the local store as an ActionSync*
    /// action. Each poll (ApplicationLogic's AutoSync timer) sends the queue to the vendor API,
    /// then fetches the changes the account's other devices sent and applies them here through
    /// ApplicationLogic and its track list managers, without recording them again.
    /// </summary>
    public static class AutoSyncManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // the most changes sent or fetched in one call
        private const int ChangesPerCall = 100;

        // the most tracks (or history items) in one change when all the data is sent
        private const int TracksPerChange = 200;

        /// <summary>
        /// ApplyCustomEvent acts only on this name. Any other name that arrives is logged and
        /// ignored, even though RecordCustomEvent will queue any string.
        /// </summary>
        private const string MarkAllListenedEvent = "MarkAllListened";

        /// <summary>
        /// The local queue consists of pending actions with these codes. This keeps it apart from
        /// ActionManager's remote-consumption actions, which use other codes, and ApplyChange has a
        /// case for each code in the list.
        /// </summary>
        private static readonly List<ActionCode> SyncActionCodes = new List<ActionCode>
        {
            ActionCode.ActionSyncAddMultipleToPlaylist,
            ActionCode.ActionSyncUpdateFilters,
            ActionCode.ActionSyncUpdateMultipleToShortlist,
            ActionCode.ActionSyncAddToShortlist,
            ActionCode.ActionSyncRemoveFromPlaylist,
            ActionCode.ActionSyncRemoveMultipleFromPlaylist,
            ActionCode.ActionSyncRemoveFromShortlist,
            ActionCode.ActionSyncRemoveMultipleFromShortlist,
            ActionCode.ActionSyncMarkListened,
            ActionCode.ActionSyncMarkManyListened,
            ActionCode.ActionSyncMarkNotListened,
            ActionCode.ActionSyncChangeSources,
            ActionCode.ActionSyncAddHistory,
            ActionCode.ActionSyncCustomEvent,
            ActionCode.ActionSyncLastFetchTimesChanged
        };

        /// <summary>
        /// QueueLock pairs each store write with its count update, so LocalQueueCount matches the
        /// store. PollLock only covers the check-and-set of _pollInProgress.
        /// </summary>
        private static readonly object QueueLock = new object();
        private static readonly object PollLock = new object();

        private static ApplicationLogic _applicationLogic;
        /// <summary>
        /// Set under PollLock at the start of a poll and cleared in PollChanges' finally block.
        /// PollInProgress reports it to callers.
        /// </summary>
        private static bool _pollInProgress;
        /// <summary>
        /// Read only at the end of each GetChanges pass, so switching it during a poll takes effect
        /// at the next loop test.
        /// </summary>
        private static bool _catchup;

        public delegate void AutoSyncPollStartedEventHandler();
        public delegate void AutoSyncPollFinishedEventHandler();
        public delegate void AutoSyncPollErrorEventHandler(MessageType type, string message);
        /// <summary>
        /// Receives the new queue length on whichever thread changed it, either a recording thread
        /// or the polling thread.
        /// </summary>
        public delegate void LocalQueueChangedEventHandler(int count);

        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;
        public static event LocalQueueChangedEventHandler LocalQueueChanged;

        /// <summary>
        /// The number of local changes not sent yet.
        /// </summary>
        public static int LocalQueueCount { get; private set; }

        /// <summary>
        /// The settings are read from the application at each use, as they can be replaced.
        /// </summary>
        public static void Initialise(ApplicationLogic applicationLogic, DLL_Settings settings, IEnvironmentSettings environmentSettings)
        {
            // The manager serves one ApplicationLogic at a time: an earlier one's handlers go.
            AutoSyncPollStarted = null;
            AutoSyncPollFinished = null;
            AutoSyncPollError = null;
            LocalQueueChanged = null;
            _applicationLogic = applicationLogic;
            // A flag left set by an earlier instance would otherwise make every later PollChanges
            // return at once.
            _pollInProgress = false;

            lock (QueueLock)
            {
                // Recounts from the store with the same argument ClearLocalQueue uses, so changes
                // queued in an earlier session show in the count.
                LocalQueueCount = GetQueuedChanges(0).Count;
            }
        }

        /// <summary>
        /// Drops the changes left queued from a time AutoSync was on, when it is off now.
        /// </summary>
        public static void Cleanup()
        {
            // Reads _applicationLogic, so Initialise must have run first.
            if (!_applicationLogic.IsAutoSyncActive() && LocalQueueCount > 0)
            {
                ClearLocalQueue();
            }
        }

        /// <summary>
        /// When catch-up is on, a poll fetches every waiting change instead of one call's worth.
        /// </summary>
        public static bool CatchupIsOn()
        {
            return _catchup;
        }

        public static void Catchup(bool on)
        {
            _catchup = on;
        }

        public static bool PollInProgress()
        {
            return _pollInProgress;
        }

        public static void ClearLocalQueue()
        {
            lock (QueueLock)
            {
                // Changes are marked consumed rather than deleted, which takes them out of the
                // Pending query used to build the queue.
                var queuedChanges = GetQueuedChanges(0);

                if (queuedChanges.Count > 0)
                {
                    ActionManager.MarkActionsConsumed(queuedChanges);
                }

                // The count is forced to zero and LocalQueueChanged fires even when nothing was
                // queued.
                SetLocalQueueCount(0);
            }
        }

        #region Recording local changes

        public static void RecordCustomEvent(string eventName)
        {
            Record(new ActionSyncCustomEvent(0, DateTime.Now, ActionStatus.Pending, eventName));
        }

        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings settings)
        {
            Record(new ActionSyncChangeSources(0, DateTime.Now, ActionStatus.Pending, settings));
        }

        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            Record(new ActionSyncLastFetchTimesChanged(0, DateTime.Now, ActionStatus.Pending, new DatasourceFetchData { LastFetchTimes = lastFetchTimes }));
        }

        public static void RecordTrackAddedToList(DLL_Track track, TrackListType list)
        {
            // A single shortlist track has its own code. ApplyChange has no single-track playlist
            // add case, so a playlist track goes out as a one-item multiple add.
            if (list == TrackListType.Shortlist)
            {
                Record(new ActionSyncAddToShortlist(0, DateTime.Now, ActionStatus.Pending, track));
            }
            else
            {
                RecordTracksAddedToList(new List<DLL_Track> { track }, list);
            }
        }

        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType list)
        {
            // Additions and updates share one code per list. The receiving side treats tracks it
            // already holds as updates, in AddToPlaylist and AddOrUpdateInShortlist.
            RecordTracksUpdatedInList(tracks, list);
        }

        /// <summary>
        /// Sent as additions that update the tracks already in the other devices' lists.
        /// </summary>
        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType list)
        {
            // Null or empty input queues nothing and leaves the count unchanged.
            if (tracks == null || tracks.Count == 0)
            {
                return;
            }

            if (list == TrackListType.Shortlist)
            {
                Record(new ActionSyncUpdateMultipleToShortlist(0, DateTime.Now, ActionStatus.Pending, tracks));
            }
            else
            {
                Record(new ActionSyncAddMultipleToPlaylist(0, DateTime.Now, ActionStatus.Pending, tracks));
            }
        }

        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType list)
        {
            if (list == TrackListType.Shortlist)
            {
                Record(new ActionSyncRemoveFromShortlist(0, DateTime.Now, ActionStatus.Pending, track));
            }
            else
            {
                Record(new ActionSyncRemoveFromPlaylist(0, DateTime.Now, ActionStatus.Pending, track));
            }
        }

        public static void RecordTrackMarkedListened(DLL_Track track)
        {
            Record(new ActionSyncMarkListened(0, DateTime.Now, ActionStatus.Pending, track));
        }

        public static void RecordTrackMarkedNotListened(DLL_Track track)
        {
            Record(new ActionSyncMarkNotListened(0, DateTime.Now, ActionStatus.Pending, track));
        }

        /// <summary>
        /// Filters added (added true) or removed on this device.
        /// </summary>
        public static void RecordFiltersChanged(List<DLL_Filter> filters, bool added)
        {
            if (filters == null || filters.Count == 0)
            {
                return;
            }

            // All filters travel in one action with the same Add flag. For example, three removed
            // filters become one action holding three entries with Add false.
            var filterActions = filters.Select(f => new SyncUpdateFiltersAction { Filter = f, Add = added }).ToList();
            Record(new ActionSyncUpdateFilters(0, DateTime.Now, ActionStatus.Pending, filterActions));
        }

        /// <summary>
        /// Queues all of this device's data (lists, history, filters, stores, fetch times) for the
        /// other devices.
        /// </summary>
        public static void CollectDataToSendToOtherDevices(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            // Chunk splits each list into changes of at most 200 items. A 450-track playlist
            // becomes three actions of 200, 200 and 50, each raising the queue count by one.
            // Everything here goes through Record, so nothing is queued while AutoSync is off.
            foreach (var tracks in Chunk(playlistManager.GetTrackList()))
            {
                Record(new ActionSyncAddMultipleToPlaylist(0, DateTime.Now, ActionStatus.Pending, tracks));
            }

            foreach (var tracks in Chunk(shortlistManager.GetTrackList()))
            {
                Record(new ActionSyncUpdateMultipleToShortlist(0, DateTime.Now, ActionStatus.Pending, tracks));
            }

            foreach (var historyItems in Chunk(_applicationLogic.GetDataAccessManager().GetItemsFromHistory()))
            {
                Record(new ActionSyncAddHistory(0, DateTime.Now, ActionStatus.Pending, historyItems));
            }

            // Sends every current filter as an addition. Receivers skip filters they already have,
            // so resending is harmless to them.
            RecordFiltersChanged(_applicationLogic.GetFilters(), true);

            RecordDatasourceUserSettingsChanged(new DatasourceUserSettings
            {
                DatasourceSettings = datasourceManager.GetDatasourceSettings(),
                SuppressedGenres = datasourceManager.GetSupressedGenres()
            });

            RecordLastFetchTimesChanged(datasourceManager.GetLastFetchTimes());
        }

        private static void Record(Action change)
        {
            // Changes are dropped silently when the manager is not initialised or AutoSync is off.
            // Edits made during that time reach other devices only through a full data send.
            if (_applicationLogic == null || !_applicationLogic.IsAutoSyncActive())
            {
                return;
            }

            // Saving and counting under one lock stops ClearLocalQueue or SendLocalChanges from
            // running between the two steps and leaving the count wrong.
            lock (QueueLock)
            {
                ActionManager.SaveAction(change);
                SetLocalQueueCount(LocalQueueCount + 1);
            }
        }

        #endregion

        #region Talking to the vendor API

        /// <summary>
        /// Asks the account's other devices to send all their data.
        /// </summary>
        public static void SendGetDataFromAnotherDeviceRequest()
        {
            try
            {
                // A reply with Success false is reported as an Error carrying the server's
                // message. A thrown exception is reported as an Exclamation with a generic text.
                var response = ApiUtils.Post<ProfileRequest, OperationResponse>("AutoSync/RequestData", CreateProfileRequest());

                if (!response.Success)
                {
                    LogWriter.Error(response);
                    RaisePollError(MessageType.Error, "Your other devices could not be asked for their data: " + response.Message);
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed requesting data from other devices", false));
                RaisePollError(MessageType.Exclamation, "AutoSync can't reach the server at the moment, your other devices could not be asked for their data");
            }
        }

        /// <summary>
        /// Sends the local changes, then fetches and applies the other devices' changes. Those are
        /// left waiting on the server while the track lists show a view, and changes that would take
        /// a list past its capacity are dropped.
        /// </summary>
        public static void PollChanges(int playlistCapacity, int shortlistCapacity, bool trackListsAreDisplayingView)
        {
            // The check and the set happen together under the lock, so a second concurrent caller
            // returns without raising any event.
            lock (PollLock)
            {
                if (_pollInProgress || _applicationLogic == null || !_applicationLogic.IsAutoSyncActive())
                {
                    return;
                }

                _pollInProgress = true;
            }

            // Raised after the lock is released. The Finished event in the finally block always
            // pairs with it, while the early return above raises neither.
            if (AutoSyncPollStarted != null)
            {
                AutoSyncPollStarted();
            }

            try
            {
                // If sending throws, fetching is skipped and the catch blocks report the error.
                // The unsent batch stays Pending for the next poll.
                SendLocalChanges();

                // While a view is shown, only sending happens. Incoming changes wait on the server
                // until a poll runs with this flag false.
                if (!trackListsAreDisplayingView)
                {
                    // One capacity object spans every batch in this poll. With playlist room 10
                    // and two batches of 8 new tracks each, the first adds 8 and leaves 2, and the
                    // second adds 2 and drops 6.
                    var capacity = new ListCapacity { Playlist = playlistCapacity, Shortlist = shortlistCapacity };
                    AutoSyncChangesResponse response;

                    do
                    {
                        var request = new AutoSyncGetChangesRequest
                        {
                            ProfileId = _applicationLogic.GetApplicationSettings().ProfileId,
                            ApplicationInstanceId = _applicationLogic.GetAppInstanceID(),
                            MaxChanges = ChangesPerCall
                        };

                        response = ApiUtils.Post<AutoSyncGetChangesRequest, AutoSyncChangesResponse>("AutoSync/GetChanges", request);
                        ApplyChanges(response.Changes, capacity);

                        // The data is queued and sent within this same poll. Record accepts it
                        // because AutoSync was found active when the poll began.
                        if (response.DataRequested)
                        {
                            LogWriter.Info("Another device asked for this device's data");
                            CollectDataToSendToOtherDevices(_applicationLogic.GetDatasourceManager(), _applicationLogic.GetPlaylistManager(), _applicationLogic.GetShortlistManager());
                            SendLocalChanges();
                        }
                    }
                    while (_catchup && response.MoreAvailable);

                    // One message sums the drops across all batches of the poll.
                    if (capacity.TracksDropped > 0)
                    {
                        RaisePollError(MessageType.Exclamation, String.Format("{0} tracks from your other devices didn't fit into your track lists", capacity.TracksDropped));
                    }
                }
            }
            catch (AutoSyncRefusedException e)
            {
                // A refusal carries the server's message as an Error. Anything else gets a generic
                // retry text as an Exclamation.
                LogWriter.Error(e.Message);
                RaisePollError(MessageType.Error, e.Message);
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "AutoSync poll failed", false));
                RaisePollError(MessageType.Exclamation, "AutoSync can't reach the server at the moment, it will try again later");
            }
            finally
            {
                // Cleared on success and failure alike, so the next timer tick can poll again.
                _pollInProgress = false;

                if (AutoSyncPollFinished != null)
                {
                    AutoSyncPollFinished();
                }
            }
        }

        private static void SendLocalChanges()
        {
            var queuedChanges = GetQueuedChanges(ChangesPerCall);

            while (queuedChanges.Count > 0)
            {
                var request = new AutoSyncSendChangesRequest
                {
                    ProfileId = _applicationLogic.GetApplicationSettings().ProfileId,
                    ApplicationInstanceId = _applicationLogic.GetAppInstanceID(),
                    Changes = ApiAction.FromActions(queuedChanges)
                };

                var response = ApiUtils.Post<AutoSyncSendChangesRequest, OperationResponse>("AutoSync/SendChanges", request);

                // A refused batch stays Pending and counted, and the exception ends both this loop
                // and the poll.
                if (!response.Success)
                {
                    throw new AutoSyncRefusedException("AutoSync changes were refused by the server: " + response.Message);
                }

                lock (QueueLock)
                {
                    ActionManager.MarkActionsConsumed(queuedChanges);
                    // Clamped at zero. For example, a count of 30 minus a batch of 100 gives 0
                    // rather than -70.
                    SetLocalQueueCount(Math.Max(0, LocalQueueCount - queuedChanges.Count));
                }

                LogWriter.Debug("Sent [" + queuedChanges.Count + "] AutoSync changes");

                // A batch shorter than 100 means the queue is drained, so no further read is made.
                // For example, 250 queued changes go as 100, 100, then 50, and the loop stops. A
                // full batch triggers another read, which may return empty and end the loop.
                queuedChanges = queuedChanges.Count < ChangesPerCall ? new List<Action>() : GetQueuedChanges(ChangesPerCall);
            }
        }

        private static ProfileRequest CreateProfileRequest()
        {
            return new ProfileRequest
            {
                ProfileId = _applicationLogic.GetApplicationSettings().ProfileId,
                ApplicationInstanceId = _applicationLogic.GetAppInstanceID()
            };
        }

        #endregion

        #region Applying the other devices' changes

        private static void ApplyChanges(List<ApiAction> changes, ListCapacity capacity)
        {
            // Null or empty input returns before the UI refresh events.
            if (changes == null || changes.Count == 0)
            {
                return;
            }

            LogWriter.Info("Applying [" + changes.Count + "] AutoSync changes");

            foreach (var change in changes)
            {
                try
                {
                    // Each change is applied in its own try, so one that fails to deserialise or
                    // apply is logged and skipped while the rest go on.
                    ApplyChange(change, capacity);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed applying AutoSync change Code[" + change.Code + "] Id[" + change.Id + "]", false));
                }
            }

            // The list UIs are refreshed once per batch, not once per change.
            _applicationLogic.RaiseUpdatePlaylistUIEvent();
            _applicationLogic.RaiseUpdateShortlistUIEvent();
        }

        private static void ApplyChange(ApiAction change, ListCapacity capacity)
        {
            switch (change.Code)
            {
                case ActionCode.ActionSyncAddMultipleToPlaylist:
                    // Data is XML whose type depends on the code. Single-track codes are wrapped
                    // into one-item lists so they share the list handlers.
                    AddToPlaylist(SerializerHelper.DeserializeFromXml<List<DLL_Track>>(change.Data), capacity);
                    break;
                case ActionCode.ActionSyncAddToShortlist:
                    AddOrUpdateInShortlist(new List<DLL_Track> { SerializerHelper.DeserializeFromXml<DLL_Track>(change.Data) }, capacity);
                    break;
                case ActionCode.ActionSyncUpdateMultipleToShortlist:
                    AddOrUpdateInShortlist(SerializerHelper.DeserializeFromXml<List<DLL_Track>>(change.Data), capacity);
                    break;
                case ActionCode.ActionSyncRemoveFromPlaylist:
                    RemoveFromPlaylist(new List<DLL_Track> { SerializerHelper.DeserializeFromXml<DLL_Track>(change.Data) });
                    break;
                case ActionCode.ActionSyncRemoveMultipleFromPlaylist:
                    RemoveFromPlaylist(SerializerHelper.DeserializeFromXml<List<DLL_Track>>(change.Data));
                    break;
                case ActionCode.ActionSyncRemoveFromShortlist:
                    RemoveFromShortlist(new List<DLL_Track> { SerializerHelper.DeserializeFromXml<DLL_Track>(change.Data) });
                    break;
                case ActionCode.ActionSyncRemoveMultipleFromShortlist:
                    RemoveFromShortlist(SerializerHelper.DeserializeFromXml<List<DLL_Track>>(change.Data));
                    break;
                case ActionCode.ActionSyncMarkListened:
                    MarkListened(new List<DLL_Track> { SerializerHelper.DeserializeFromXml<DLL_Track>(change.Data) });
                    break;
                case ActionCode.ActionSyncMarkManyListened:
                    MarkListened(SerializerHelper.DeserializeFromXml<List<DLL_Track>>(change.Data));
                    break;
                case ActionCode.ActionSyncMarkNotListened:
                    MarkNotListened(SerializerHelper.DeserializeFromXml<DLL_Track>(change.Data));
                    break;
                case ActionCode.ActionSyncChangeSources:
                    // The incoming store settings replace this device's settings outright, with no
                    // merging.
                    _applicationLogic.GetDatasourceManager().SetDatasourceUserSettings(SerializerHelper.DeserializeFromXml<DatasourceUserSettings>(change.Data));
                    break;
                case ActionCode.ActionSyncAddHistory:
                    AddToHistory(SerializerHelper.DeserializeFromXml<List<TrackHistoryItem>>(change.Data));
                    break;
                case ActionCode.ActionSyncCustomEvent:
                    ApplyCustomEvent(SerializerHelper.DeserializeFromXml<string>(change.Data));
                    break;
                case ActionCode.ActionSyncLastFetchTimesChanged:
                    MergeLastFetchTimes(SerializerHelper.DeserializeFromXml<DatasourceFetchData>(change.Data));
                    break;
                case ActionCode.ActionSyncUpdateFilters:
                    UpdateFilters(SerializerHelper.DeserializeFromXml<List<SyncUpdateFiltersAction>>(change.Data));
                    break;
                default:
                    LogWriter.Warn("Ignoring AutoSync change with Code[" + change.Code + "]");
                    break;
            }
        }

        private static void AddToPlaylist(List<DLL_Track> tracks, ListCapacity capacity)
        {
            var playlistManager = _applicationLogic.GetPlaylistManager();
            var newTracks = new List<DLL_Track>();
            var existingTracks = new List<DLL_Track>();

            // The check against capacity uses how many new tracks this call has collected so far.
            // With 3 places left and 5 new tracks, 3 are sent to be added and 2 are counted as
            // dropped.
            foreach (var track in tracks)
            {
                // a preload belongs to the device that made it
                track.PreloadedPreviewURL = null;

                if (playlistManager.IsTrackInList(track))
                {
                    // Tracks already in the playlist are updated without using any capacity.
                    existingTracks.Add(track);
                }
                else if (newTracks.Count < capacity.Playlist)
                {
                    newTracks.Add(track);
                }
                else
                {
                    capacity.TracksDropped++;
                }
            }

            if (existingTracks.Count > 0)
            {
                _applicationLogic.AddOrUpdateTracksToPlaylist(existingTracks, false);
            }

            if (newTracks.Count > 0)
            {
                var tracksAdded = _applicationLogic.AddOrUpdateTracksToPlaylist(newTracks, false);
                // Only the tracks actually returned as added reduce the room left, which may be
                // fewer than were sent.
                capacity.Playlist -= tracksAdded.Count;
                _applicationLogic.RaiseTracksAddedToPlaylistEvent(tracksAdded);
            }
        }

        private static void AddOrUpdateInShortlist(List<DLL_Track> tracks, ListCapacity capacity)
        {
            var shortlistManager = _applicationLogic.GetShortlistManager();

            foreach (var track in tracks)
            {
                track.PreloadedPreviewURL = null;
                // A matching track gets the incoming prices and sources merged into it, is saved
                // with the "AutoSync" label, and raises an update event.
                var shortlistTrack = shortlistManager.GetTrackListItemThatMatches(track);

                if (shortlistTrack != null)
                {
                    foreach (var price in track.Prices)
                    {
                        shortlistTrack.AddPrice(price);
                    }

                    foreach (var source in track.Sources)
                    {
                        shortlistTrack.AddSource(source.Source, source.URL);
                    }

                    _applicationLogic.GetDataAccessManager().UpdateTrackInList(shortlistTrack, TrackListType.Shortlist, "AutoSync");
                    _applicationLogic.RaiseTrackUpdatedEvent(shortlistTrack, TrackListType.Shortlist);
                }
                else if (capacity.Shortlist > 0 && shortlistManager.AddTrackToList(track))
                {
                    capacity.Shortlist--;
                    _applicationLogic.RaiseTrackLikedEvent(track);
                }
                else
                {
                    capacity.TracksDropped++;
                }
            }
        }

        // one by one, as removing many at once would stop the track playing here
        private static void RemoveFromPlaylist(List<DLL_Track> tracks)
        {
            // FindInList maps the incoming copies onto this device's own list objects, which are
            // what the remove calls act on.
            foreach (var playlistTrack in FindInList(_applicationLogic.GetPlaylistManager(), tracks))
            {
                _applicationLogic.RemoveTrackFromPlaylist(playlistTrack, false, false);
            }
        }

        private static void RemoveFromShortlist(List<DLL_Track> tracks)
        {
            foreach (var shortlistTrack in FindInList(_applicationLogic.GetShortlistManager(), tracks))
            {
                _applicationLogic.DoRemoveTrackFromShortlist(shortlistTrack, false);
            }
        }

        // a track heard on another device goes into the history even when it is not in this playlist
        private static void MarkListened(List<DLL_Track> tracks)
        {
            var playlistManager = _applicationLogic.GetPlaylistManager();
            var historyManager = _applicationLogic.GetTrackHistoryManager();

            foreach (var track in tracks)
            {
                var playlistTrack = playlistManager.GetTrackListItemThatMatches(track);

                // A track in the playlist is marked there. Otherwise the history check keeps a
                // track from being entered in history twice.
                if (playlistTrack != null)
                {
                    _applicationLogic.MarkPlaylistTrackAsListened(playlistTrack, false);
                }
                else if (!historyManager.TrackInHistory(track))
                {
                    historyManager.AddTrackToHistory(track);
                }
            }
        }

        private static void MarkNotListened(DLL_Track track)
        {
            var playlistTrack = _applicationLogic.GetPlaylistManager().GetTrackListItemThatMatches(track);

            // The inverse of MarkListened: a track not in the playlist is taken out of the history
            // instead.
            if (playlistTrack != null)
            {
                _applicationLogic.MarkPlaylistTrackAsNotListened(playlistTrack, false);
            }
            else
            {
                _applicationLogic.GetTrackHistoryManager().RemoveTrackFromHistory(track);
            }
        }

        // added with new ids, as the other device's ids mean nothing here
        private static void AddToHistory(List<TrackHistoryItem> historyItems)
        {
            var dataAccessManager = _applicationLogic.GetDataAccessManager();
            var tracks = new List<DLL_Track>();

            foreach (var historyItem in historyItems)
            {
                // Only title and artist are carried over, so the history check and insert work
                // from those two fields.
                var track = new DLL_Track { Title = historyItem.Title, Artist = historyItem.Artist };

                if (!dataAccessManager.TrackInHistory(track))
                {
                    tracks.Add(track);
                }
            }

            if (tracks.Count > 0)
            {
                dataAccessManager.AddTracksToHistory(tracks);
            }
        }

        private static void ApplyCustomEvent(string eventName)
        {
            // With the constant on the left, a null event name is simply not equal and is not
            // dereferenced.
            if (MarkAllListenedEvent.Equals(eventName))
            {
                // The whole playlist is marked in one step, and then the playlist UI is redrawn.
                _applicationLogic.GetPlaylistManager().MarkAllAsListened(false);
                _applicationLogic.RaiseRedrawPlaylistUIEvent();
            }
            else
            {
                LogWriter.Warn("Ignoring AutoSync custom event [" + eventName + "]");
            }
        }

        // each store keeps the later of the two fetch times
        private static void MergeLastFetchTimes(DatasourceFetchData fetchData)
        {
            if (fetchData == null || fetchData.LastFetchTimes == null)
            {
                return;
            }

            var dataAccessManager = _applicationLogic.GetDataAccessManager();
            var lastFetchTimes = dataAccessManager.LoadLastFetchTimes();

            foreach (var fetchTime in fetchData.LastFetchTimes)
            {
                DateTime localFetchTime;

                // A key missing locally is added, and a later remote time wins. With local 10:00
                // and remote 12:00 the result is 12:00, while remote 09:00 keeps 10:00. Local keys
                // absent from the incoming set are kept.
                if (!lastFetchTimes.TryGetValue(fetchTime.Key, out localFetchTime) || fetchTime.Value > localFetchTime)
                {
                    lastFetchTimes[fetchTime.Key] = fetchTime.Value;
                }
            }

            // The merge is saved and then reloaded, so the application's in-memory fetch times
            // match the store.
            dataAccessManager.SaveLastFetchTimes(lastFetchTimes);
            _applicationLogic.ReloadLastFetchTimes();
        }

        private static void UpdateFilters(List<SyncUpdateFiltersAction> filterActions)
        {
            var filterManager = _applicationLogic.GetFilterManager();

            foreach (var filterAction in filterActions)
            {
                if (filterAction.Add)
                {
                    // An add is skipped when the filter already exists, so a repeated full data
                    // send does not duplicate filters.
                    if (!filterManager.FilterExists(filterAction.Filter))
                    {
                        filterManager.AddFilter(filterAction.Filter, false);
                    }
                }
                else
                {
                    filterManager.RemoveFilters(new List<DLL_Filter> { filterAction.Filter }, false);
                }
            }

            // Filters are persisted once, after all actions are applied.
            _applicationLogic.PersistFilters();
        }

        #endregion

        /// <summary>
        /// Collects the list items matching the incoming tracks, with no duplicates. Two incoming
        /// tracks that match the same item yield it only once, so it is removed only once.
        /// </summary>
        private static List<DLL_Track> FindInList(TrackListManager trackListManager, List<DLL_Track> tracks)
        {
            var listTracks = new List<DLL_Track>();

            foreach (var track in tracks)
            {
                var listTrack = trackListManager.GetTrackListItemThatMatches(track);

                if (listTrack != null && !listTracks.Contains(listTrack))
                {
                    listTracks.Add(listTrack);
                }
            }

            return listTracks;
        }

        private static List<Action> GetQueuedChanges(int numberToFetch)
        {
            // Reads only Pending actions with the sync codes, limited by the given number.
            return _applicationLogic.GetDataAccessManager().GetActions(SyncActionCodes, ActionStatus.Pending, numberToFetch);
        }

        private static void SetLocalQueueCount(int count)
        {
            // The event fires even when the count is unchanged.
            LocalQueueCount = count;

            if (LocalQueueChanged != null)
            {
                LocalQueueChanged(count);
            }
        }

        private static void RaisePollError(MessageType type, string message)
        {
            if (AutoSyncPollError != null)
            {
                AutoSyncPollError(type, message);
            }
        }

        /// <summary>
        /// Yields lazily, cutting each slice as it is requested. An empty list yields no slices, so
        /// no change is recorded for an empty list.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(List<T> items)
        {
            for (var start = 0; start < items.Count; start += TracksPerChange)
            {
                yield return items.GetRange(start, Math.Min(TracksPerChange, items.Count - start));
            }
        }

        // how much room the lists have left during one poll
        private class ListCapacity
        {
            /// <summary>
            /// Room left in the playlist, reduced as tracks are added during the poll.
            /// </summary>
            public int Playlist;
            /// <summary>
            /// Room left in the shortlist, reduced by one per added track.
            /// </summary>
            public int Shortlist;
            /// <summary>
            /// Counts incoming tracks that found no room across all batches of one poll.
            /// </summary>
            public int TracksDropped;
        }

        // the server answered but would not take the changes
        private class AutoSyncRefusedException : Exception
        {
            public AutoSyncRefusedException(string message) : base(message)
            {
            }
        }
    }
}
