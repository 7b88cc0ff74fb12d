/*
 * Gives each ActionCode one subclass of Action. Each constructor fixes the code and takes the
 * payload as a typed parameter, then passes it on as Data. Data is typed object, so these
 * constructors are the only place the payload type for a code is set, and ApiAction serializes
 * Data by its run-time type. ActionInAppMessageRead and ActionCustomEvent reshape their input
 * before storing it; the rest store it as given.
 */
using System;
using System.Collections.Generic;
using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Data holds the DLL_Track itself, so it is serialized as a single track rather than a list.
    /// </summary>
    public class ActionAddToShortlist : Action
    {
        public ActionAddToShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionAddToShortlist, id, date, status, track)
        {
        }
    }

    public class ActionAddToTrackhunterCart : Action
    {
        /// <summary>
        /// The list is stored as given; nothing here rejects a null or empty list.
        /// </summary>
        public ActionAddToTrackhunterCart(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionAddToTrackhunterCart, id, date, status, tracks)
        {
        }
    }

    public class ActionAddToStoreCart : Action
    {
        /// <summary>
        /// The store name and its tracks travel together as one AddToStoreCartData payload.
        /// </summary>
        public ActionAddToStoreCart(long id, DateTime date, ActionStatus status, AddToStoreCartData data)
            : base(ActionCode.ActionAddToStoreCart, id, date, status, data)
        {
        }
    }

    /// <summary>
    /// Stored as one InAppMessageRead; message is the message's ID, action the action taken (null when
    /// the message was only read).
    /// </summary>
    public class ActionInAppMessageRead : Action
    {
        /// <summary>
        /// The two strings are wrapped in one object because Data holds a single value. The stored
        /// code is ActionMarkInAppMessageRead, not a code named like the class.
        /// </summary>
        public ActionInAppMessageRead(long id, DateTime date, ActionStatus status, string message, string action)
            : base(ActionCode.ActionMarkInAppMessageRead, id, date, status, new InAppMessageRead { Message = message, Action = action })
        {
        }
    }

    /// <summary>
    /// The payload is the event's name, as DataAccessManager stores and looks up custom events by it.
    /// </summary>
    public class ActionCustomEvent : Action
    {
        /// <summary>
        /// ToString gives the enum member's name, for example CustomEvent.Search becomes "Search".
        /// A value that is not a defined member would give its number as digits.
        /// </summary>
        public ActionCustomEvent(long id, DateTime date, ActionStatus status, CustomEvent customEvent)
            : base(ActionCode.ActionCustomEvent, id, date, status, customEvent.ToString())
        {
        }
    }

    public class ActionSyncAddMultipleToPlaylist : Action
    {
        public ActionSyncAddMultipleToPlaylist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionSyncAddMultipleToPlaylist, id, date, status, tracks)
        {
        }
    }

    public class ActionSyncUpdateFilters : Action
    {
        /// <summary>
        /// Each entry carries its own Add flag, so one action can mix added and removed filters.
        /// </summary>
        public ActionSyncUpdateFilters(long id, DateTime date, ActionStatus status, List<SyncUpdateFiltersAction> actions)
            : base(ActionCode.ActionSyncUpdateFilters, id, date, status, actions)
        {
        }
    }

    /// <summary>
    /// The stored code says Update while the single-track sibling says Add; the code, not the class
    /// name, is what gets stored.
    /// </summary>
    public class ActionSyncUpdateMultipleToShortlist : Action
    {
        public ActionSyncUpdateMultipleToShortlist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionSyncUpdateMultipleToShortlist, id, date, status, tracks)
        {
        }
    }

    public class ActionSyncAddToShortlist : Action
    {
        public ActionSyncAddToShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionSyncAddToShortlist, id, date, status, track)
        {
        }
    }

    public class ActionSyncRemoveFromPlaylist : Action
    {
        public ActionSyncRemoveFromPlaylist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionSyncRemoveFromPlaylist, id, date, status, track)
        {
        }
    }

    public class ActionSyncRemoveMultipleFromPlaylist : Action
    {
        public ActionSyncRemoveMultipleFromPlaylist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionSyncRemoveMultipleFromPlaylist, id, date, status, tracks)
        {
        }
    }

    public class ActionSyncRemoveFromShortlist : Action
    {
        public ActionSyncRemoveFromShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionSyncRemoveFromShortlist, id, date, status, track)
        {
        }
    }

    public class ActionSyncRemoveMultipleFromShortlist : Action
    {
        public ActionSyncRemoveMultipleFromShortlist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionSyncRemoveMultipleFromShortlist, id, date, status, tracks)
        {
        }
    }

    public class ActionSyncMarkListened : Action
    {
        public ActionSyncMarkListened(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionSyncMarkListened, id, date, status, track)
        {
        }
    }

    public class ActionSyncMultiMarkListened : Action
    {
        /// <summary>
        /// The class name says MultiMark, but the code stored is ActionSyncMarkManyListened.
        /// </summary>
        public ActionSyncMultiMarkListened(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.ActionSyncMarkManyListened, id, date, status, tracks)
        {
        }
    }

    public class ActionSyncMarkNotListened : Action
    {
        public ActionSyncMarkNotListened(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.ActionSyncMarkNotListened, id, date, status, track)
        {
        }
    }

    public class ActionSyncChangeSources : Action
    {
        /// <summary>
        /// The whole settings object is sent, covering both store choices and suppressed genres,
        /// not just the entries that changed.
        /// </summary>
        public ActionSyncChangeSources(long id, DateTime date, ActionStatus status, DatasourceUserSettings settings)
            : base(ActionCode.ActionSyncChangeSources, id, date, status, settings)
        {
        }
    }

    public class ActionSyncAddHistory : Action
    {
        /// <summary>
        /// History items are sent as a list of TrackHistoryItem; the computed Artist string is not
        /// a stored field.
        /// </summary>
        public ActionSyncAddHistory(long id, DateTime date, ActionStatus status, List<TrackHistoryItem> historyItems)
            : base(ActionCode.ActionSyncAddHistory, id, date, status, historyItems)
        {
        }
    }

    public class ActionSyncCustomEvent : Action
    {
        /// <summary>
        /// Takes a plain string, unlike ActionCustomEvent, so the name is not limited to
        /// CustomEvent members.
        /// </summary>
        public ActionSyncCustomEvent(long id, DateTime date, ActionStatus status, string eventName)
            : base(ActionCode.ActionSyncCustomEvent, id, date, status, eventName)
        {
        }
    }

    public class ActionSyncLastFetchTimesChanged : Action
    {
        /// <summary>
        /// Carries the whole map of stores to last fetch times.
        /// </summary>
        public ActionSyncLastFetchTimesChanged(long id, DateTime date, ActionStatus status, DatasourceFetchData lastFetchTimes)
            : base(ActionCode.ActionSyncLastFetchTimesChanged, id, date, status, lastFetchTimes)
        {
        }
    }
}
