/*
 * Keeps one in-memory list of tracks for a single list type, mirrors adds, updates and removals
 * into the data access layer, and drives a media player through that list with a cursor. A
 * dictionary keyed by TrackComparisonManager's comparison key sits beside the list, so finding
 * matches and duplicates needs no scan, and the methods here that add or remove tracks update both
 * together. Playback moves the cursor in PlayFromTrack, PlayNextTrack, PlayPreviousTrack or
 * RemoveTrackFromList and hands off to PlayFromCursor, which first marks the previously listened
 * track and then passes the chosen track to PlayTrack. When the caller asks, listened, removed and
 * added tracks are also recorded for AutoSyncManager, and cursor positions collected during moves
 * are handed out and cleared by GetTrackListItemsToRedraw.
 */
using System;
using System.Collections.Generic;
using APICommon.Common;
using APICommon.Core;
using Core.AutoSync;
using Core.SyncLogic;
using log4net;

namespace Core
{
  public class TrackListManager
  {
// ReSharper disable StaticFieldInGenericType
    protected static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
// ReSharper restore StaticFieldInGenericType

    public delegate void NotificationMessageEventHandler(NotificationMessage messageType, string message);
    /// <summary>
    /// Raised only through RaiseNotificationMessageEvent; ClearListenedTracks uses it to report how
    /// many tracks it clears and PlayNextTrack uses it to report skips.
    /// </summary>
    public event NotificationMessageEventHandler NotificationMessageEvent;

    public delegate void ProgressEventHandler(TrackListManager l, string message, int percentComplete);
    /// <summary>
    /// Raised once per incoming track in AddTracksToList, with a "list type: n of m" message and a
    /// percentage from JobProgressHelper.
    /// </summary>
    public event ProgressEventHandler ProgressUpdate;

    /// <summary>
    /// Checks for subscribers first, so raising with no handlers attached does nothing.
    /// </summary>
    internal void RaiseNotificationMessageEvent(NotificationMessage messageType, string message)
    {
      if (NotificationMessageEvent != null)
      {
        NotificationMessageEvent(messageType, message);
      }
    }

    private readonly ConfigurationHelper _confHelper;
    private readonly TrackHistoryManager _trackHistoryManager;
    /// <summary>
    /// Not readonly because SetPlayer can swap it; every playback call goes to whichever player is
    /// current at that moment.
    /// </summary>
    private MediaPlayer _mediaPlayer;
// ReSharper disable NotAccessedField.Local
    private readonly DatasourceManager _datasourceManager;
// ReSharper restore NotAccessedField.Local
    private readonly DataAccessManager _dataAccessManager;
    /// <summary>
    /// PlayNextTrack's label, artist and mix skips lower this by one for each unlistened track they
    /// pass, never below zero; otherwise it changes only through SetTrackSkipBufferCount.
    /// </summary>
    private int _trackSkipBufferCount;
    public bool TrackSkipBufferValid;
    /// <summary>
    /// One-based position of the current track in _trackList, where 0 means no track is selected;
    /// GetPlayingTrack and GetTrackAtPosition both read it this way. Inside PlayNextTrack it can
    /// reach Count + 1 before ResetCursor puts it back to 0.
    /// </summary>
    private int _trackListCursor;
    /// <summary>
    /// Replaced wholesale by SetTrackList and handed out directly by GetTrackList, so callers that
    /// change the returned list bypass _trackListIndex.
    /// </summary>
    private List<DLL_Track> _trackList = new List<DLL_Track>();
    /// <summary>
    /// The initializer is overwritten in the constructor by whatever ConfigurationHelper loads.
    /// </summary>
    private readonly Dictionary<string, DLL_Track> _legacyTrackList = new Dictionary<string, DLL_Track>();
    /// <summary>
    /// Keyed by TrackComparisonManager.BuildComparisonTrackKey; when several tracks share a key,
    /// only the first one added is kept, so lookups return that first track.
    /// </summary>
    private readonly Dictionary<string, DLL_Track> _trackListIndex = new Dictionary<string, DLL_Track>();
    private readonly string _storagePath;
    private readonly string _preloadRoot;
    private readonly TrackListType _listType;
    public int AverageNormalPreviewSeconds = 120;
    /// <summary>
    /// Track that PlayNextTrack chose to have marked listened once playback moves on;
    /// SetLastListenedTrackToListened reads it on each PlayFromCursor and at the end of the list.
    /// It is also the reference for skipping mixes of the same track.
    /// </summary>
    private DLL_Track _lastListenedTrack;
    /// <summary>
    /// Track that sat at the cursor before the latest PlayNextTrack or PlayPreviousTrack move; the
    /// label and artist skips compare against it.
    /// </summary>
    private DLL_Track _lastPlayedTrack;
    /// <summary>
    /// Cursor positions whose display may have changed; values can repeat and can be 0 when the
    /// cursor was unset.
    /// </summary>
    private readonly List<int> _trackListRedrawBuffer = new List<int>();
    /// <summary>
    /// Controls only whether ResetCursor unloads the player's media.
    /// </summary>
    private bool _isActive;

    // ReSharper disable TooManyArguments
    public TrackListManager(ConfigurationHelper setConfigurationHelper, MediaPlayer setPlayer, TrackHistoryManager setTrackHistoryManager,
                            string setStoragePath, TrackListType setListType, DatasourceManager setDatasourceManager,
                            DataAccessManager setDataAccessManager, string preloadRoot)
    {
      _confHelper = setConfigurationHelper;
      _mediaPlayer = setPlayer;
      _trackHistoryManager = setTrackHistoryManager;
      _datasourceManager = setDatasourceManager;
      _dataAccessManager = setDataAccessManager;
      _listType = setListType;
      _storagePath = setStoragePath;
      _preloadRoot = preloadRoot;

      // Legacy tracks are loaded from the storage path during construction, so ConfigurationHelper
      // must be non-null here.
      _legacyTrackList = _confHelper.LoadLegacyTrackList(_storagePath);
    }
    // ReSharper restore TooManyArguments

    internal void SetActive()
    {
      _isActive = true;
    }

    internal void SetInactive()
    {
      _isActive = false;
    }

    /// <summary>
    /// Both overloads pass this list's type to DataAccessManager and leave _trackList and the index
    /// untouched.
    /// </summary>
    public bool LoadTrackList(string sortKey, string sortOrder)
    {
      return _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder);
    }

    public void LoadTrackList(string sortKey, string sortOrder, MusicFileTypes typesToLoad)
    {
      _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder, typesToLoad);
    }

    public int GetTrackSkipBufferCount()
    {
      return _trackSkipBufferCount;
    }

    public void SetTrackSkipBufferCount(int iNewCount)
    {
      _trackSkipBufferCount = iNewCount;
    }

    /// <summary>
    /// Skips forward by a percentage of the current track's length, and only while the player
    /// reports Playing. Example: a 200 second track with iSkipPercent 25 skips 200 * 0.25 = 50
    /// seconds. If the duration can't be read it stays 0, so the skip is 0 seconds; the current
    /// position is read only for the log line.
    /// </summary>
    public void SkipPlayingTrack(int iSkipPercent)
    {
      if (_mediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing))
      {
        var mediaDurationInSeconds = 0d;
        try
        {
          mediaDurationInSeconds = _mediaPlayer.GetDurationOfCurrentMedia();
        }
        catch (Exception e)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Couldnt get duration of current media", false));
        }

        var currentTimeOfMediaInSeconds = 0d;
        try
        {
          currentTimeOfMediaInSeconds = _mediaPlayer.GetCurrentMediaPosition();
        }
        catch (Exception e)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Couldnt get cursor position of current media", false));
        }

        var skipInSeconds = 0d;
        if (mediaDurationInSeconds > 0)
        {
          // Dividing by 100.0 rather than 100 keeps the fraction; integer division would turn
          // every percentage below 100 into 0.
          skipInSeconds = (mediaDurationInSeconds * (iSkipPercent / 100.0));
        }

        LogWriter.Debug("Skipping current track forward by [" + skipInSeconds + "] seconds, CurrentPosition[" + currentTimeOfMediaInSeconds + "] MediaDuration[" + mediaDurationInSeconds + "]");
        try
        {
          _mediaPlayer.SkipForwardBySeconds(skipInSeconds);
        }
        catch (Exception e)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed skipping forward [" + skipInSeconds + "] seconds in track", false));
        }
      }
    }

    public MediaPlayer GetPlayer()
    {
      return _mediaPlayer;
    }

    public void SetPlayer(MediaPlayer setPlayer)
    {
      _mediaPlayer = setPlayer;
    }

    public Dictionary<string, DLL_Track> GetLegacyTrackList()
    {
      return _legacyTrackList;
    }

    public List<DLL_Track> GetTrackList()
    {
      return _trackList;
    }

    /// <summary>
    /// Filters the live list on Listened; the returned list is new but holds the same track
    /// objects.
    /// </summary>
    public List<DLL_Track> GetUnlistenedTracks()
    {
      var returnList = new List<DLL_Track>();

      foreach (var track in _trackList)
      {
        if (!track.Listened)
        {
          returnList.Add(track);
        }
      }

      return returnList;
    }

    /// <summary>
    /// Rebuilds the index from the new list. The cursor is left as it was, so afterwards it may
    /// point past the end or at a different track.
    /// </summary>
    public void SetTrackList(List<DLL_Track> newTrackList)
    {
      _trackList = newTrackList;
      ClearIndex();
      AddTracksToIndex(newTrackList);
    }

    /// <summary>
    /// A duplicate key is ignored rather than throwing, which keeps the first track for that key.
    /// </summary>
    private void AddTrackToIndex(DLL_Track track)
    {
      var key = TrackComparisonManager.BuildComparisonTrackKey(track);
      if (!_trackListIndex.ContainsKey(key))
      {
        _trackListIndex.Add(key, track);
      }
    }

    private void AddTracksToIndex(IEnumerable<DLL_Track> tracks)
    {
      foreach (var track in tracks)
      {
        AddTrackToIndex(track);
      }
    }

    /// <summary>
    /// Removal is by key, so removing any track that shares a key with the indexed one drops the
    /// indexed entry.
    /// </summary>
    private void RemoveTrackFromIndex(DLL_Track track)
    {
      var key = TrackComparisonManager.BuildComparisonTrackKey(track);
      if (_trackListIndex.ContainsKey(key))
      {
        _trackListIndex.Remove(key);
      }
    }

    private void ClearIndex()
    {
      _trackListIndex.Clear();
    }

    /// <summary>
    /// Walks a ToArray snapshot of the list and skips null entries; GetPreloadedTracks is the same
    /// loop with the test inverted.
    /// </summary>
    public List<DLL_Track> GetNonPreloadedTracks()
    {
      List<DLL_Track> returnList = new List<DLL_Track>();

      List<DLL_Track> oFullTrackList = GetTrackList();

      if (oFullTrackList != null && oFullTrackList.Count > 0)
      {
        foreach (DLL_Track trackCheck in oFullTrackList.ToArray())
        {
          if (trackCheck != null)
          {
            if (!trackCheck.IsPreloaded())
            {
              returnList.Add(trackCheck);
            }
          }
        }
      }

      return returnList;
    }

    public List<DLL_Track> GetPreloadedTracks()
    {
      List<DLL_Track> returnList = new List<DLL_Track>();

      List<DLL_Track> oFullTrackList = GetTrackList();

      if (oFullTrackList != null && oFullTrackList.Count > 0)
      {
        foreach (DLL_Track trackCheck in oFullTrackList.ToArray())
        {
          if (trackCheck != null)
          {
            if (trackCheck.IsPreloaded())
            {
              returnList.Add(trackCheck);
            }
          }
        }
      }

      return returnList;
    }

    /// <summary>
    /// Match a track passed in againsts the playlist using ArtistName/Track Title
    /// </summary>
    /// <param name="oTrackToMatch">Track to try and find in playlist</param>
    /// <returns>The corresponding item from the tracklist index, if it exists</returns>
    public DLL_Track GetTrackListItemThatMatches(DLL_Track oTrackToMatch)
    {
      // The match is by comparison key only, so the returned object can differ from the one passed
      // in.
      var key = TrackComparisonManager.BuildComparisonTrackKey(oTrackToMatch);
      if (_trackListIndex.ContainsKey(key))
      {
        return _trackListIndex[key];
      }

      return null;
    }

    /// <summary>
    /// Compares Artist + Track Name to check track presence in the list
    /// </summary>
    /// <param name="oTrackToCompare">Track details to check for</param>
    /// <returns>True/False depending if present or not</returns>
    public bool IsTrackInList(DLL_Track oTrackToCompare)
    {
      var key = TrackComparisonManager.BuildComparisonTrackKey(oTrackToCompare);
      return _trackListIndex.ContainsKey(key);
    }

    /// <summary>
    /// Playback is stopped and the cursor reset before any removal, so RemoveTrackFromList sees no
    /// playing track and neither moves the cursor nor starts the next track. Tracks are collected
    /// first and removed afterwards because the list can't be changed while it is being enumerated.
    /// Each removal is recorded for auto sync, and the filter is added only after all removals.
    /// </summary>
    public void FilterListThenAddFilter(FilterManager oFilterManager, DLL_Filter newFilter)
    {
      StopPlaying();
      ResetCursor();

      List<DLL_Track> filteredOutTracks = new List<DLL_Track>();

      foreach (DLL_Track track in GetTrackList())
      {
        if (!oFilterManager.TrackPassesThroughFilter(track, newFilter))
        {
          filteredOutTracks.Add(track);
        }
      }

      foreach (DLL_Track oTrackToRemove in filteredOutTracks)
      {
        RemoveTrackFromList(oTrackToRemove, true);
      }

      oFilterManager.AddFilter(newFilter, true);
    }

    /// <summary>
    /// Removes listened tracks only when a history manager was supplied; the preloaded tracks that
    /// ClearListenedTracks returns are dropped here.
    /// </summary>
    public void Persist()
    {
      if (_trackHistoryManager != null)
      {
        ClearListenedTracks();
      }
    }

    /// <summary>
    /// Removes every listened track from the list and the index, then asks DataAccessManager to
    /// remove listened tracks from the playlist without passing this list's type. Returns the
    /// removed tracks that were preloaded and leaves their files alone. The cursor is not adjusted,
    /// so it may afterwards point at a different track or past the end.
    /// </summary>
    public List<DLL_Track> ClearListenedTracks()
    {
      List<DLL_Track> preloadedTracksWithListenedDeleted = new List<DLL_Track>();
      List<DLL_Track> tracksToRemove = new List<DLL_Track>();

      foreach (DLL_Track oTrack in _trackList)
      {
        if (oTrack.Listened)
        {
          tracksToRemove.Add(oTrack);
        }
      }

      // The notification goes out only when there is at least one track to clear.
      if (tracksToRemove.Count > 0)
      {
        RaiseNotificationMessageEvent(NotificationMessage.General, String.Format("Clearing {0} listened tracks", tracksToRemove.Count));  
      }

      foreach (DLL_Track oTrack in tracksToRemove)
      {
        if (oTrack.IsPreloaded())
        {
          preloadedTracksWithListenedDeleted.Add(oTrack);
        }

        _trackList.Remove(oTrack);
        RemoveTrackFromIndex(oTrack);
      }

      _dataAccessManager.RemoveListenedTracksFromPlaylist();

      return preloadedTracksWithListenedDeleted;
    }

    /// <summary>
    /// Clears storage for this list type first, then the in-memory list, the index and the cursor.
    /// </summary>
    public void Clear()
    {
      _dataAccessManager.ClearTrackList(_listType);

      ClearMemory();
    }

    public void ClearMemory()
    {
      _trackList.Clear();
      ClearIndex();
      ResetCursor();
    }

    /// <summary>
    /// Flags every unlistened track, then writes only those to history in one call and marks all
    /// playlist tracks listened in storage. Unlike MarkTrackListened it goes through
    /// DataAccessManager rather than the history manager, and it records one custom auto sync event
    /// rather than one per track.
    /// </summary>
    public void MarkAllAsListened(bool recordForAutoSync)
    {
      var tracksToAddToHistory = new List<DLL_Track>();
      foreach (DLL_Track oTrack in GetTrackList())
      {
        if (!oTrack.Listened)
        {
          tracksToAddToHistory.Add(oTrack);
          oTrack.Listened = true;
        }
      }

      _dataAccessManager.AddTracksToHistory(tracksToAddToHistory);
      _dataAccessManager.MarkAllPlaylistTracksListened();

      if (recordForAutoSync)
      {
        AutoSyncManager.RecordCustomEvent("MarkAllListened");
      }
    }

    /// <summary>
    /// The history entry, the flag, the auto sync record and the storage update happen only when
    /// the track was unlistened, so marking it twice records it once. For the Playlist list type
    /// the ApplicationLogic notification runs on every call, even when the track was already
    /// listened.
    /// </summary>
    public void MarkTrackListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
    {
      if (oTrackToMark.Listened == false)
      {
        LogWriter.Debug("Marking track listened Artist[" + oTrackToMark.Artist + "] Title[" + oTrackToMark.Title + "] RecordForAutoSync[" + recordForAutoSync + "]");

        if (_trackHistoryManager != null)
        {
          _trackHistoryManager.AddTrackToHistory(oTrackToMark);
        }

        oTrackToMark.Listened = true;

        if (recordForAutoSync)
        {
          AutoSyncManager.RecordTrackMarkedListened(oTrackToMark);
        }

        if (persistToStorage)
        {
          _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkListened");  
        }
      }

      if (_listType.Equals(TrackListType.Playlist))
      {
        ApplicationLogic.PlaylistTrackWasListened();
      }
    }

    /// <summary>
    /// Always clears the flag and records for auto sync when asked; the storage update and the
    /// history removal both happen only when persistToStorage is true.
    /// </summary>
    public void MarkTrackNotListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
    {
      oTrackToMark.Listened = false;

      if (recordForAutoSync)
      {
        AutoSyncManager.RecordTrackMarkedNotListened(oTrackToMark);
      }

      if (persistToStorage)
      {
        _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkNotListened");
        if (_trackHistoryManager != null)
        {
          _trackHistoryManager.RemoveTrackFromHistory(oTrackToMark);
        }
      }
    }

    /// <summary>
    /// The auto sync record is written first, before the track is looked up or removed.
    /// </summary>
    public bool RemoveTrackFromList(DLL_Track oTrackToRemove, bool recordForAutoSync)
    {
      LogWriter.Debug("Removing track [" + oTrackToRemove.Title + "]");

      if (recordForAutoSync)
      {
        AutoSyncManager.RecordTrackRemovedFromList(oTrackToRemove, _listType);
      }

      bool bPointerDecrement = false;
      // The position is taken before removal because afterwards the track can't be found. Example:
      // list A, B, C with the cursor on 2 (B). Removing A gives position 1, which is below 2, so
      // the cursor drops to 1 and still points at B. Removing B gives position 2, which is not
      // below 2, so the cursor stays at 2, where C now sits, and C is played. A track that isn't
      // found gives 0 and never moves the cursor.
      int iRemovePosition = GetCursorPositionOfTrack(oTrackToRemove);
      if (iRemovePosition > 0 && iRemovePosition < _trackListCursor)
      {
        bPointerDecrement = true;
      }

      bool bPlayNextTrack = false;
      DLL_Track currentTrack = GetPlayingTrack();
      if (currentTrack != null && currentTrack.Equals(oTrackToRemove))
      {
        StopPlaying();
        bPlayNextTrack = true;
      }

      // Removal is by reference first; if the passed object isn't in the list, the indexed track
      // with the same key is removed instead.
      if (!_trackList.Remove(oTrackToRemove))
      {
        var matchingTrack = GetTrackListItemThatMatches(oTrackToRemove);
        _trackList.Remove(matchingTrack);
      }

      RemoveTrackFromIndex(oTrackToRemove);

      _dataAccessManager.RemoveTrackFromList(oTrackToRemove, _listType);
      
      // Applied after the removal, so the cursor and the shifted list line up before
      // PlayFromCursor reads them.
      if (bPointerDecrement == true)
      {
        _trackListCursor -= 1;
      }

      if (bPlayNextTrack == true)
      {
        PlayFromCursor();
      }

      // Preloaded file cleanup runs last. Only an access-denied failure is caught and logged, and
      // the method returns true on every path that doesn't throw.
      if (oTrackToRemove.IsPreloaded())
      {
        try
        {
          oTrackToRemove.CleanupPreloadedPreviewFile();
        }
        catch (UnauthorizedAccessException e)
        {
          LogWriter.Error("Failed cleaning up preloaded preview file [" + oTrackToRemove.PreloadedPreviewURL + "] " +
                          ErrorHandler.ExtractExceptionInfo(e, false));
        }
      }

      return true;
    }

    /// <summary>
    /// Stops playback up front and resets the cursor at the end instead of adjusting it per track,
    /// so after a batch removal nothing is selected. Auto sync records are written only after all
    /// storage removals.
    /// </summary>
    public bool RemoveTracksFromList(List<DLL_Track> tracksToRemove, bool recordForAutoSync)
    {
      LogWriter.Debug("Removing tracks Count[" + tracksToRemove.Count + "]");

      StopPlaying();

      foreach (DLL_Track oTrackToRemove in tracksToRemove)
      {
        if (!_trackList.Remove(oTrackToRemove))
        {
          var matchingTrack = GetTrackListItemThatMatches(oTrackToRemove);
          _trackList.Remove(matchingTrack);
        }

        RemoveTrackFromIndex(oTrackToRemove);

        _dataAccessManager.RemoveTrackFromList(oTrackToRemove, _listType);
      }

      ResetCursor();

      if (recordForAutoSync)
      {
        foreach (var track in tracksToRemove)
        {
          AutoSyncManager.RecordTrackRemovedFromList(track, _listType);
        }
      }

      return true;
    }

    /// <summary>
    /// Returns true only when a new track was stored. It returns false both when the list already
    /// holds MaxTracklistItems tracks and when a track with the same key exists; in the second case
    /// the incoming track's first genre, first price and first source are merged into the existing
    /// track, which is then updated in storage.
    /// </summary>
    public bool AddTrackToList(DLL_Track oTrackToAdd)
    {
      LogWriter.Debug("Adding track to List[" + _listType + "] Artist[" + oTrackToAdd.Artist + "] Title[" + oTrackToAdd.Title + "]");
      DLL_Track oMatch = GetTrackListItemThatMatches(oTrackToAdd);
      if (oMatch == null)
      {
        if (_trackList.Count < ApplicationLogic.MaxTracklistItems)
        {
          _trackList.Add(oTrackToAdd);
          AddTrackToIndex(oTrackToAdd);
          _dataAccessManager.AddTrackToList(oTrackToAdd, _listType);
          return true;
        }
        LogWriter.Warn("Track [" + oTrackToAdd.Title + "] not added to [" + _listType +
                       "], maximum tracks in list reached [" + _trackList.Count + "]");
        return false;
      }

      // Already Added, so update track in storage with details from $oTrackToAdd
      Utils.AddGenreToTrack(oMatch, oTrackToAdd.Genres.Count > 0 ? oTrackToAdd.Genres[0] : null);
      oMatch.AddPrice(oTrackToAdd.Prices[0].Source, oTrackToAdd.Prices[0].Currency, oTrackToAdd.Prices[0].Price);
      oMatch.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
      _dataAccessManager.UpdateTrackInList(oMatch, _listType, "TrackListAdd");
      return false;
    }

    /// <summary>
    /// Memory-only counterpart of AddTrackToList, with no size cap, no storage write and no
    /// logging; a duplicate is merged into the existing track in memory only.
    /// </summary>
    public void LoadTrackToList(DLL_Track oTrackToAdd)
    {
      DLL_Track oMatch = GetTrackListItemThatMatches(oTrackToAdd);
      if (oMatch == null)
      {
        _trackList.Add(oTrackToAdd);
        AddTrackToIndex(oTrackToAdd);
        return;
      }

      // Already Added, so update track with details from $oTrackToAdd
      Utils.AddGenreToTrack(oMatch, oTrackToAdd.Genres.Count > 0 ? oTrackToAdd.Genres[0] : null);
      oMatch.AddPrice(oTrackToAdd.Prices[0].Source, oTrackToAdd.Prices[0].Currency, oTrackToAdd.Prices[0].Price);
      oMatch.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
    }

    /// <summary>
    /// Returns only the tracks that were newly inserted. Each incoming track either becomes a new
    /// entry, when no indexed match exists and IsValid passes, or is merged into its match; an
    /// invalid new track is dropped without a log line. Storage is written in two bulk calls after
    /// the loop, so a SyncException thrown part way leaves the tracks already added in memory
    /// without a storage write.
    /// </summary>
    public List<DLL_Track> AddTracksToList(List<DLL_Track> oTracksToAdd, bool trackInAutoSync)
    {
      var tracksAdded = new List<DLL_Track>();

      if (oTracksToAdd.Count > 0)
      {
        var insertTracks = new List<DLL_Track>();
        var updateTracks = new List<DLL_Track>();

        // This trims from the end of the incoming list until the combined count fits
        // MaxTracklistItems, or until it is empty when the list already holds more. It mutates
        // the caller's list and counts duplicates that would only update, so fewer new tracks
        // than the cap allows may be inserted.
        while (oTracksToAdd.Count > 0 && oTracksToAdd.Count + _trackList.Count > ApplicationLogic.MaxTracklistItems)
        {
          oTracksToAdd.Remove(oTracksToAdd[oTracksToAdd.Count - 1]);
        }

        // Recorded after trimming but before the validity and duplicate checks, so the record
        // covers every track left in the incoming list.
        if (trackInAutoSync)
        {
          AutoSyncManager.RecordTracksAddedToList(oTracksToAdd, _listType);
        }

        for (int x = 0; x < oTracksToAdd.Count; x++)
        {
          DLL_Track oTrackToAdd = oTracksToAdd[x];
          DLL_Track oMatch = GetTrackListItemThatMatches(oTrackToAdd);

          // Giving an empty Genres list a default entry here is what lets the update branch read
          // Genres[0] without checking the count.
          if (oTrackToAdd.Genres.Count == 0)
          {
            oTrackToAdd.Genres.Add("Unspecified");
          }

          if (oMatch == null)
          {
            if (oTrackToAdd.IsValid())
            {
              if (LogWriter.IsDebugEnabled)
              {
                LogWriter.Debug("ADDING To Playlist Track[" + oTrackToAdd.Title + "] " + (x + 1) + "/" + oTracksToAdd.Count);
              }

              _trackList.Add(oTrackToAdd);
              AddTrackToIndex(oTrackToAdd);
              insertTracks.Add(oTrackToAdd);
              tracksAdded.Add(oTrackToAdd);
            }
          }
          else
          {
            // Already Added, so update track in storage with details from $oTrackToAdd
            if (LogWriter.IsDebugEnabled)
            {
              LogWriter.Debug("UPDATING(Genre/Price/BPM) Track[" + oTrackToAdd.Title + "] " + (x + 1) + "/" + oTracksToAdd.Count);
            }
            // Unlike AddTrackToList, this merges every incoming price, not only the first.
            Utils.AddGenreToTrack(oMatch, oTrackToAdd.Genres[0]);
            foreach (DLL_TrackPrice price in oTrackToAdd.Prices) 
            {
              oMatch.AddPrice(price);
            }
            oMatch.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
            // BPM is overwritten only by a positive, different value, so a 0 from the incoming
            // track never clears a known BPM.
            if (oTrackToAdd.Bpm > 0 && !oMatch.Bpm.Equals(oTrackToAdd.Bpm))
            {
              oMatch.Bpm = oTrackToAdd.Bpm;
            }

            updateTracks.Add(oMatch);
          }

          // Cancellation is checked after each track is handled and only while a sync is in
          // progress; the exception leaves the loop and skips both bulk writes below.
          if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
          {
            throw new SyncException("Synch cancelled");
          }

          if (ProgressUpdate != null)
          {
            // Example: with 40 tracks, after the tenth the message ends "10 of 40", and the
            // percentage comes from JobProgressHelper given 40 and 10.
            ProgressUpdate(this, _listType + ": " + (x + 1) + " of " + oTracksToAdd.Count,
                            JobProgressHelper.CalculatePercentCompleteForCurrentTask(oTracksToAdd.Count, (x + 1)));
          }
        }

        // Do bulk data storage
        if (insertTracks.Count > 0)
        {
          _dataAccessManager.AddTracksToList(insertTracks, _listType);
        }

        if (updateTracks.Count > 0)
        {
          _dataAccessManager.UpdateTracksInList(updateTracks, _listType);
        }
      }

      return tracksAdded;
    }

    /// <summary>
    /// Adds every valid track to memory and to the index with no duplicate check and no size cap,
    /// so two tracks with the same key both enter the list while the index keeps the first. Nothing
    /// is written to storage; the counts are only logged.
    /// </summary>
    public void LoadTracksToList(List<DLL_Track> oTracksToAdd)
    {
      var tracksAdded = new List<DLL_Track>();
      LogWriter.Debug("Loading [" + oTracksToAdd.Count + "] tracks to list");
      int tracksLoaded = 0;
      int tracksInvalid = 0;

      foreach (DLL_Track oTrackToAdd in oTracksToAdd)
      {
        if (oTrackToAdd.IsValid())
        {
          tracksLoaded++;
          _trackList.Add(oTrackToAdd);
          AddTrackToIndex(oTrackToAdd);
          tracksAdded.Add(oTrackToAdd);
        }
        else
        {
          tracksInvalid++;
        }
      }

      LogWriter.Debug("TracksLoaded[" + tracksLoaded + "] TracksInvalid[" + tracksInvalid + "]");
    }

    public void StopPlaying()
    {
      _mediaPlayer.Stop();
    }

    /// <summary>
    /// Clears the selection; the player's media is unloaded only when this list has been set
    /// active.
    /// </summary>
    public void ResetCursor()
    {
      _trackListCursor = 0;
      if (_isActive)
      {
        _mediaPlayer.UnloadMedia();
      }
    }

    /// <summary>
    /// The old cursor is queued for redraw before it moves. If the track isn't found the cursor
    /// becomes 0, so PlayFromCursor finds nothing, resets and returns false.
    /// </summary>
    public void PlayFromTrack(DLL_Track oTrackToPlay)
    {
      _trackListRedrawBuffer.Add(_trackListCursor);

      _trackListCursor = GetCursorPositionOfTrack(oTrackToPlay);
      PlayFromCursor();
    }

    public int GetCursorPosition()
    {
      return _trackListCursor;
    }

    /// <summary>
    /// Linear scan that uses CompareStandardTrackWithPlaylistTrack rather than the index key,
    /// returning the one-based position of the first match or 0 when nothing matches. Example: a
    /// match at index 2 returns 3.
    /// </summary>
    private int GetCursorPositionOfTrack(DLL_Track oTrackToFind)
    {
      for (int i = 0; i < _trackList.Count; i++)
      {
        if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(_trackList[i], oTrackToFind, false))
        {
          return ++i;
        }
      }
      return 0;
    }

    /// <summary>
    /// Null when nothing is selected, and also when the cursor has moved past the end.
    /// </summary>
    public DLL_Track GetPlayingTrack()
    {
      if (_trackListCursor > 0)
      {
        return GetTrackAtPosition(_trackListCursor);
      }
      return null;
    }

    /// <summary>
    /// Converts a one-based position to a list index; 0, negative values and positions past Count
    /// all give null.
    /// </summary>
    public DLL_Track GetTrackAtPosition(int iPosition)
    {
      if (iPosition > 0 && iPosition <= GetTrackList().Count)
      {
        return GetTrackList()[iPosition - 1];
      }
      return null;
    }

    /// <summary>
    /// Preloads one track at a time in list order; when PreloadTrack catches a failure it returns
    /// false and the loop goes on to the next track.
    /// </summary>
    public void PreloadAllTracks()
    {
      List<DLL_Track> nonPreloadedTracks = GetNonPreloadedTracks();
      LogWriter.Debug("PRELOADING " + nonPreloadedTracks.Count + " TRACKS");
      foreach (DLL_Track track in nonPreloadedTracks)
      {
        PreloadTrack(track);
      }
      LogWriter.Debug("FINISHED PRELOADING");
    }

    private int GetPreloadedTrackCount()
    {
      int returnCount = 0;
      foreach (DLL_Track track in GetTrackList())
      {
        if (track.IsPreloaded())
        {
          returnCount++;
        }
      }

      return returnCount;
    }

    /// <summary>
    /// A preloaded track whose path is empty, or whose file no longer exists, has
    /// PreloadedPreviewURL set to null; nothing on disk is changed.
    /// </summary>
    public void ValidatePreloadedTracks()
    {
      LogWriter.Debug("VALIDATING [" + GetPreloadedTrackCount() + "] PRELOADED TRACKS");
      foreach (DLL_Track trackCheck in GetPreloadedTracks().ToArray())
      {
        if ((string.IsNullOrEmpty(trackCheck.PreloadedPreviewURL)) || (!System.IO.File.Exists(trackCheck.PreloadedPreviewURL)))
        {
          LogWriter.Debug("TRACK [" + trackCheck.Title + "] Path[" + trackCheck.PreloadedPreviewURL + "] NOT PRELOADED CORRECTLY, preload FLUSHED");
          trackCheck.PreloadedPreviewURL = null;
        }
      }
      LogWriter.Debug("FINISHED VALIDATING PRELOADED");
    }
    
    /// <summary>
    /// Downloads the track's preview into the preload directory and points PreloadedPreviewURL at
    /// the file. Returns false without doing anything when no preload directory is configured. The
    /// URL goes through the same steps as in PlayTrack: resolution when needed, a session URL when
    /// needed, and a delayed scrape for data sources with time-sensitive previews. Only the
    /// download and the truncation are inside the try block, so failures in the earlier steps reach
    /// the caller.
    /// </summary>
    public bool PreloadTrack(DLL_Track oTrackToPreload)
    {
      if (string.IsNullOrEmpty(_preloadRoot))
      {
        LogWriter.Warn("NOT Preloading, No Preload Directory Set for [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");
        return false;
      }

      LogWriter.Debug("Preloading [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");

      // Preloading goes on with whatever URL the track reports, whatever ResolveExtendedTrackData
      // returns.
      if (_datasourceManager.TrackPreviewUrlNeedsResolving(oTrackToPreload))
      {
        LogWriter.Debug("Resolving PreviewURL..");
        _datasourceManager.ResolveExtendedTrackData(oTrackToPreload);
        LogWriter.Debug("PostResolve preloading [" + oTrackToPreload.GetPreviewURL() + "]..");
      }

      if (!System.IO.Directory.Exists(_preloadRoot))
      {
        System.IO.Directory.CreateDirectory(_preloadRoot);
      }

      string sfileURL;

      if (_datasourceManager.TrackPreviewUrlNeedsSession(oTrackToPreload))
      {
        LogWriter.Debug("PreviewURL needs session [" + oTrackToPreload.GetPreviewURL() + "] Track[" + oTrackToPreload.Title + "]");
        sfileURL = DatasourceManager.GetSessionPreviewUrl(oTrackToPreload.GetPreviewURL());
        LogWriter.Debug("PreviewURL with session [" + sfileURL + "]");
      }
      else
      {
        sfileURL = oTrackToPreload.GetPreviewURL();
      }

      var ds = _datasourceManager.GetDatasourceFromPreviewURL(sfileURL);
      if (ds != null && ds.Configuration != null && ds.Configuration.TimeSensitivePreviews)
      {
// ReSharper disable ConditionIsAlwaysTrueOrFalse
        ds.ActivePreviewTrack = oTrackToPreload;
// ReSharper restore ConditionIsAlwaysTrueOrFalse
        sfileURL = ds.GetValueFromConfiguredPath(sfileURL, ds.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
      }

      // The target path is built from the final URL, after the session and scrape steps have run.
      string sNewFile = Utils.MakeUniqueSafePreloadPreviewFilepath(_preloadRoot, oTrackToPreload, sfileURL);

      try
      {
        using (var webClient = new WebClientEx())
        {
          // A fixed User-Agent header is set on the request before the download.
          webClient.Headers["User-Agent"] = "Windows-Media-Player 11.0.5721.5145";
          webClient.DownloadFile(sfileURL, sNewFile);
        }

        // Some previews need truncating, so lets do it here as the player doesnt trigger an end-of-file event!
        long maxPreviewSize = _datasourceManager.GetMaxPreviewSizeFromPreviewURL(sfileURL);
        // A limit of 0 or less means no truncation; otherwise a file longer than the limit is cut
        // to that many bytes, the unit FileInfo.Length reports.
        if (maxPreviewSize > 0)
        {
          var fi = new System.IO.FileInfo(sNewFile);
          if (fi.Length > maxPreviewSize)
          {
            Utils.TruncateFile(fi.FullName, maxPreviewSize);
          }
        }

        // The track is marked preloaded only after the download and any truncation succeed, so a
        // failure leaves its previous URL in place.
        oTrackToPreload.PreloadedPreviewURL = sNewFile;
        LogWriter.Debug("Preloaded to [" + oTrackToPreload.GetPreviewURL() + "]");
      }
      catch (System.Net.WebException e)
      {
        // Network failures are logged at Debug level and other failures at Error level; both
        // return false.
        LogWriter.Debug(ErrorHandler.ExtractExceptionInfo(e, string.Format("Preload Track[{0}] Source[{1}] Target[{2}] FAILED", oTrackToPreload.Title, sfileURL, sNewFile), true));
        return false;
      }
      catch (Exception e)
      {
        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Preload Track[{0}] Source[{1}] Target[{2}] FAILED", oTrackToPreload.Title, sfileURL, sNewFile), true));
        return false;
      }

      return true;
    }

    /// <summary>
    /// The previous listened track is marked before the new one starts, even when the cursor points
    /// at nothing; in that case the cursor is reset and false is returned.
    /// </summary>
    public bool PlayFromCursor()
    {
      DLL_Track oTrackToPlay = GetTrackAtPosition(_trackListCursor);
      SetLastListenedTrackToListened();

      if (oTrackToPlay != null)
      {
        return PlayTrack(oTrackToPlay);
      }

      ResetCursor();
      return false;
    }

    /// <summary>
    /// _lastListenedTrack isn't cleared after marking, so later calls reach MarkTrackListened
    /// again, which for an already-listened track only repeats the playlist notification.
    /// </summary>
    private void SetLastListenedTrackToListened()
    {
      if (_lastListenedTrack != null)
      {
        MarkTrackListened(_lastListenedTrack, true, true);
      }
    }

    /// <summary>
    /// Counts over a ToArray snapshot of the list.
    /// </summary>
    public int GetUnlistenedCount()
    {
      int count = 0;
      var allTracks = GetTrackList().ToArray();
      foreach (DLL_Track track in allTracks)
      {
        if (!track.Listened)
        {
          count += 1;
        }
      }
      return count;
    }

    /// <summary>
    /// Returns true once the player accepts the URL and starts. A failed resolution returns false
    /// without touching the player. For a preloaded track whose file is gone, UnPreload runs before
    /// the URL is read, so every GetPreviewURL call below sees the track after that change.
    /// </summary>
    public bool PlayTrack(DLL_Track trackToPlay)
    {
      LogWriter.Debug(String.Format("Playing Track Cursor[{0}] Artist[{1}] Title[{2}]", _trackListCursor, trackToPlay.Artist, trackToPlay.Title));

      bool bTrackPreviewURLError = false;

      // If previewURL needs resolving, resolve it!
      if (_datasourceManager.TrackPreviewUrlNeedsResolving(trackToPlay))
      {
        LogWriter.Debug("PreviewURL needs resolving [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
        if (_datasourceManager.ResolveExtendedTrackData(trackToPlay))
        {
          LogWriter.Debug("Resolved [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
        }
        else
        {
          LogWriter.Error("Failed resolving PreviewURL[" + trackToPlay.GetPreviewURL() + "]");
          bTrackPreviewURLError = true;
        }
      }

      if (trackToPlay.IsPreloaded())
      {
        var sfileURL = trackToPlay.GetPreviewURL();
        LogWriter.Debug(string.Format("Track Preloaded[{0}]", sfileURL));

        // preloaded file is missing, so revert to the remote preview
        if (!System.IO.File.Exists(sfileURL))
        {
          LogWriter.Warn(string.Format("Preloaded file not found @[{0}]", sfileURL));
          trackToPlay.UnPreload();
        }
      }

      if (bTrackPreviewURLError == false)
      {
        string sfileURL;
        
        if (_datasourceManager.TrackPreviewUrlNeedsSession(trackToPlay))
        {
          LogWriter.Debug("PreviewURL needs session [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
          sfileURL = DatasourceManager.GetSessionPreviewUrl(trackToPlay.GetPreviewURL());
          LogWriter.Debug("PreviewURL with session [" + sfileURL + "]");
        }
        else
        {
          sfileURL = trackToPlay.GetPreviewURL();
        }

        var ds = _datasourceManager.GetDatasourceFromPreviewURL(sfileURL);
        if (ds != null && ds.Configuration != null && ds.Configuration.TimeSensitivePreviews)
        {
          ds.ActivePreviewTrack = trackToPlay;
          sfileURL = ds.GetValueFromConfiguredPath(sfileURL, ds.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
        }

        // An empty URL is replaced with a fixed placeholder path, so the player is always handed a
        // non-empty value.
        if (string.IsNullOrEmpty(sfileURL))
        {
          LogWriter.Warn(string.Format("Null or empty previewURL for Track Artist[{0}] Title[{1}]", trackToPlay.Artist, trackToPlay.Title));
          sfileURL = "\\\\empty media url.mp3";
        }

        LogWriter.Debug(string.Format("Playing Track previewURL[{0}]", sfileURL));

        
        // Up to five attempts. After each MediaPlayerException except the fifth,
        // BackgroundJobManager.Pause(50) runs before the next try, and the fifth failure is logged
        // instead. Example: three failures followed by a success return true after three pauses.
        int attempts = 0;
        bool success = false;

        do
        {
          try
          {
            attempts++;
            _mediaPlayer.SetMediaUrl(sfileURL);
            _mediaPlayer.Play();
            success = true;
            return true;
          }
          catch (MediaPlayerException e)
          {
            if (attempts >= 5)
            {
              LogWriter.Error("MediaPlayer exception, [" + e.Message + "][" + e.InnerException.Message + "]");
            }
            else
            {
              BackgroundJobManager.Pause(50);
            }
          }
        } while (attempts < 5 && !success);

        return false;
      }

      return false;
    }

    // If track we are about to skip is unlistened to, decrement the counter
    private void DecrementTrackSkipBufferCount()
    {
// ReSharper disable ConditionIsAlwaysTrueOrFalse
      if (_trackSkipBufferCount > 0)
      {
      // Floors the count at zero, so repeated skips never make it negative.
      _trackSkipBufferCount -= 1;
      }
// ReSharper restore ConditionIsAlwaysTrueOrFalse
    }

    /// <summary>
    /// Advances past the current track, then skips further in this order: tracks on the same label
    /// as the last played track, tracks by the same artist, and mixes of the same title as the last
    /// listened track, each only in fast listen mode with its flag set. Tracks passed by these
    /// three rules are marked listened and lower the skip buffer count when they were unlistened.
    /// Then listened tracks are passed in fast listen mode unless this is the wishlist, and
    /// non-preloaded tracks are passed when dontStream is set.
    /// </summary>
    public bool PlayNextTrack(bool bFastListenMode, bool bSkipTracksBySameLabel, bool bSkipTracksBySameArtist, bool bSkipMixesOfSameTrack, bool dontStream, bool markLastTrackAsListened)
    {
      if (LogWriter.IsDebugEnabled)
      {
        LogWriter.Debug("PlayNextTrack FastListenMode[" + bFastListenMode + "] SkipBySameArtist[" + bSkipTracksBySameArtist +
                         "] SkipMixesOfSameTrack[" + bSkipMixesOfSameTrack + "] DontStream[" + dontStream + "] MarkLastTrackAsListened[" + markLastTrackAsListened + "]");
      }

      // A cursor of 0 (nothing playing) is accepted, so the first call on an unset cursor starts
      // at track 1; a cursor above Count goes to the out-of-range branch at the bottom.
      if ((_trackListCursor > -1) && (_trackListCursor <= GetTrackList().Count))
      {
        int startTrackListCursor = _trackListCursor;
        
        // Record last played track
        if (_trackListCursor > 0)
        {
          // Only a real current track becomes the reference for the label and artist skips.
          _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);
          LogWriter.Debug("Recorded played track at position [" + _trackListCursor + "] as LastPlayedTrack");

          if (markLastTrackAsListened)
          {
            // With markLastTrackAsListened false the reference is cleared, which also turns off
            // the mix-of-same-track skip for this call.
            _lastListenedTrack = _lastPlayedTrack;
            LogWriter.Debug("Recorded track as last listened");
          }
          else
          {
            _lastListenedTrack = null;
          }
        }
        else
        {
          // With no current track the label and artist skips are disabled, but _lastListenedTrack
          // keeps its earlier value, so the mix skip can still compare against it.
          _lastPlayedTrack = null;
        }

        _trackListRedrawBuffer.Add(_trackListCursor);

        // The normal one-step advance; only movement beyond this step counts as skipping in the
        // notification below.
        _trackListCursor++;

        // DEBUG
        if (LogWriter.IsDebugEnabled)
        {
          if (_trackListCursor <= GetTrackList().Count)
          {
            LogWriter.Debug("Incremented cursor to [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));
          }
          if (bFastListenMode && bSkipTracksBySameLabel)
          {
            LogWriter.Debug("PlayNextTrack Label Skip Active");
            if (_lastPlayedTrack == null)
            {
              LogWriter.Debug("Last played track is NULL");
            }
            else if (_trackListCursor <= GetTrackList().Count)
            {
              LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] LabelAtCursor[" +
                              GetTrackAtPosition(_trackListCursor).PublishingLabel + "] LastPlayedTrackLabel[" + _lastPlayedTrack.PublishingLabel +
                              "]");
            }
          }
        }
        
        // The cursor bound is checked before GetTrackAtPosition in the condition, so the loop
        // stops at Count + 1 rather than reading a null track.
        while (
          bFastListenMode &&
          _lastPlayedTrack != null &&
          _trackListCursor <= GetTrackList().Count &&
          bSkipTracksBySameLabel &&
          StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).PublishingLabel, _lastPlayedTrack.PublishingLabel))
        {
          // DEBUG
          if (LogWriter.IsDebugEnabled)
          {
            LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [LABEL SAME]");
          }
          
          // Skipped tracks are marked with persistence and auto sync; tracks already listened are
          // passed over without lowering the counter.
          if (GetTrackAtPosition(_trackListCursor).Listened == false)
          {
            DecrementTrackSkipBufferCount();
            MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
          }

          _trackListRedrawBuffer.Add(_trackListCursor);
          _trackListCursor++;
        }
        
        // DEBUG
        if (LogWriter.IsDebugEnabled)
        {
          if (bFastListenMode && bSkipTracksBySameArtist)
          {
            LogWriter.Debug("PlayNextTrack Artist Skip Active");
            if (_lastPlayedTrack == null)
            {
              LogWriter.Debug("Last played track is NULL");
            }
            else if (_trackListCursor <= GetTrackList().Count)
            {
              LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] ArtistAtCursor[" + GetTrackAtPosition(_trackListCursor).Artist +
                              "] LastPlayedTrackArtist[" + _lastPlayedTrack.Artist + "]");
            }
          }
        }
        //NOTES: extracted from above loop, only uses artists!
        while (
          bFastListenMode &&
          _lastPlayedTrack != null &&
          _trackListCursor <= GetTrackList().Count &&
          bSkipTracksBySameArtist &&
          StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).Artist, _lastPlayedTrack.Artist))
        {
          // DEBUG
          if (LogWriter.IsDebugEnabled)
          {
            LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [ARTIST SAME]");
          }

          if (GetTrackAtPosition(_trackListCursor).Listened == false)
          {
            DecrementTrackSkipBufferCount();
            MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
          }

          _trackListRedrawBuffer.Add(_trackListCursor);
          _trackListCursor++;
        }
        
        // DEBUG
        if (LogWriter.IsDebugEnabled)
        {
          if (bFastListenMode && bSkipMixesOfSameTrack)
          {
            LogWriter.Debug("PlayNextTrack MixOfSameTrack Skip Active");
            if (_lastListenedTrack == null)
            {
              LogWriter.Debug("Last listened track is NULL");
            }
            else if (_trackListCursor <= GetTrackList().Count)
            {
              LogWriter.Debug("Cursor[" + _trackListCursor + "] TracklistCount[" + GetTrackList().Count + "] TrackNameWithoutMixAtCursor[" +
                              StringHelper.RemoveMixFromTrackName(GetTrackAtPosition(_trackListCursor).Title) + "] LastPlayedTrackNameWithoutMix[" +
                              StringHelper.RemoveMixFromTrackName(_lastListenedTrack.Title) + "]");
            }
          }
        }
        // Compares against _lastListenedTrack, not _lastPlayedTrack, so this skip runs only when
        // the previous track was to be marked listened.
        while (
          bFastListenMode &&
          _lastListenedTrack != null &&
          _trackListCursor <= GetTrackList().Count &&
          bSkipMixesOfSameTrack &&
          StringHelper.TrackNamesWithoutMixMatch(_lastListenedTrack, GetTrackAtPosition(_trackListCursor)))
        {
          // DEBUG
          if (LogWriter.IsDebugEnabled)
          {
            LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [MIX OF SAME TRACK]");
          }
          
          if (GetTrackAtPosition(_trackListCursor).Listened == false)
          {
            DecrementTrackSkipBufferCount();
            MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
          }

          _trackListRedrawBuffer.Add(_trackListCursor);
          _trackListCursor++;
        }

        // The outer loop repeats only when the preload loop moved the cursor, because the newly
        // reached track may be listened and need the first loop again. Example, with both modes
        // on: a listened track, then a non-preloaded one, then a listened preloaded one, then an
        // unlistened preloaded one. The first pass skips tracks 1 and 2, the second pass skips
        // track 3, and the cursor stops at track 4.
        bool bKeepSkipping;
        do
        {
          bKeepSkipping = false;

          // Keep skipping if we are in fastlistenmode and the track has been listened to
          while (bFastListenMode && _trackListCursor <= GetTrackList().Count &&
                 GetTrackAtPosition(_trackListCursor).Listened == true &&
                 (_listType.Equals(TrackListType.Wishlist) == false))
          {
            // DEBUG
            if (LogWriter.IsDebugEnabled)
            {
              LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as already listened to");
            }
            _trackListCursor++;
          }

          // Keep skipping until we have a track that has been preloaded
          while (_trackListCursor <= GetTrackList().Count && dontStream &&
                 GetTrackAtPosition(_trackListCursor).IsPreloaded() == false)
          {
            // DEBUG
            if (LogWriter.IsDebugEnabled)
            {
              LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as not preloaded and streaming is disabled");
            }
            _trackListCursor++;
            bKeepSkipping = true;
          }

        } while (bKeepSkipping);

        if (_trackListCursor <= GetTrackList().Count)
        {
          if (LogWriter.IsDebugEnabled)
          {
            LogWriter.Debug("Playing track [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));
          }

          // The number reported is how far the cursor moved, counting the normal step. Example:
          // moving from 3 to 6 reports 3, while a plain move from 3 to 4 reports nothing.
          if ((_trackListCursor - startTrackListCursor) > 1)
          {
            RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, String.Format("{0} tracks skipped on playlist", _trackListCursor - startTrackListCursor));
          }
          return PlayFromCursor();  
        }

        if ((_trackListCursor - startTrackListCursor) > 1)
        {
          RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, String.Format("{0} tracks skipped on playlist", _trackListCursor - startTrackListCursor));
        }

        LogWriter.Debug("End of track list reached, resetting cursor and stopping play");

        // At the end of the list the last listened track is marked before the reset, and true is
        // returned even though nothing new plays.
        SetLastListenedTrackToListened();
        ResetCursor();
        return true;
      }
      // Reached when the cursor was negative or already past the end. The media is unloaded
      // whether or not the list is active, and the reset then brings the cursor back to 0.
      LogWriter.Debug("Tracklist cursor [" + _trackListCursor + "] out of range [" + GetTrackList().Count + "]");
      _mediaPlayer.UnloadMedia();
      SetLastListenedTrackToListened();
      ResetCursor();
      return true;
    }

    /// <summary>
    /// The track must not be null, which is why each caller checks the cursor against Count first.
    /// </summary>
    private static string DebugLogDumpSummaryTrackData(DLL_Track track)
    {
      return "Artist[" + track.Artist + "] Title[" + track.Title + "]";
    }

    internal void AddTrackToRedrawBuffer(DLL_Track track)
    {
      // A track that isn't found adds 0 to the buffer.
      _trackListRedrawBuffer.Add(GetCursorPositionOfTrack(track));
    }

    /// <summary>
    /// Hands back a copy and empties the buffer, so each queued position is reported once per
    /// collection.
    /// </summary>
    public List<int> GetTrackListItemsToRedraw()
    {
// ReSharper disable RedundantEnumerableCastCall
      var returnList = new List<int>(_trackListRedrawBuffer.ToArray());
// ReSharper restore RedundantEnumerableCastCall
      _trackListRedrawBuffer.Clear();
      return returnList;
    }

    /// <summary>
    /// Does nothing on the first track or when nothing is selected. Otherwise the current track
    /// becomes the last played one, its row is queued for redraw, and PlayFromCursor marks any
    /// pending last listened track before it plays the previous one.
    /// </summary>
    public void PlayPreviousTrack()
    {
      if (_trackListCursor > 1)
      {
        _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);

        _trackListRedrawBuffer.Add(_trackListCursor);

        _trackListCursor--;
        PlayFromCursor();
      }
    }    
  }
}
