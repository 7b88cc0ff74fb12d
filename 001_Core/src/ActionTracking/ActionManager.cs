/*
 * Stores user actions as pending records through one shared DataAccessManager, and hands back a
 * bounded batch of them for sending. SetDataAccessManager must run first, because every other
 * method calls through the static field it sets. The Save helpers build each action with id 0, the
 * current local time and Pending status, and the custom-event helpers all funnel through
 * SaveCustomEventAction into SaveAction. The sending side reads a batch with
 * GetActionsToConsumeRemotely and passes that same list to MarkActionsConsumed. CleanDeadActions
 * ages out and removes the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.ActionTracking;
using APICommon.Common;
using log4net;
using Action = APICommon.ActionTracking.Action;

namespace Core.ActionTracking
{
    /// <summary>
    /// Queues what the user does as actions in the local store; they are sent to the vendor API
    /// with the next profile update and then marked consumed.
    /// </summary>
    public static class ActionManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // the most actions sent with one profile update
        private const int ActionsToSendPerUpdate = 200;

        // actions still unsent after this many days are expired
        private const int DaysToKeepUnsentActions = 30;

        /// <summary>
        /// Only these codes are read for sending and passed to the expiry step, so actions saved
        /// with any other code, such as the ActionSync ones, are untouched by both.
        /// </summary>
        private static readonly List<ActionCode> ActionCodesToConsumeRemotely = new List<ActionCode>
        {
            ActionCode.ActionAddToShortlist,
            ActionCode.ActionAddToTrackhunterCart,
            ActionCode.ActionAddToStoreCart,
            ActionCode.ActionMarkInAppMessageRead,
            ActionCode.ActionCustomEvent
        };

        /// <summary>
        /// Null until SetDataAccessManager runs. Every public method dereferences it, so any call
        /// before then throws a NullReferenceException.
        /// </summary>
        private static DataAccessManager _dataAccessManager;

        public static void SetDataAccessManager(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// Expires the actions that were never sent in time and deletes the consumed and expired ones.
        /// </summary>
        public static void CleanDeadActions()
        {
            // The cutoff is local time minus 30 days, so a run at noon expires pending actions
            // from before noon 30 days earlier. Expiring first lets the cleanup call that follows
            // see the actions expired just now.
            _dataAccessManager.ExpireActions(ActionCodesToConsumeRemotely, DateTime.Now.AddDays(-DaysToKeepUnsentActions));
            _dataAccessManager.CleanDeadActions();
        }

        public static List<Action> GetActionsToConsumeRemotely()
        {
            // Returns at most 200 pending actions. Unless the caller marks exactly this list
            // consumed after sending, the same actions come back on the next call.
            return _dataAccessManager.GetActions(ActionCodesToConsumeRemotely, ActionStatus.Pending, ActionsToSendPerUpdate);
        }

        public static void MarkActionsConsumed(List<Action> actions)
        {
            _dataAccessManager.MarkActionsConsumed(actions);
        }

        public static void SaveAction(Action action)
        {
            _dataAccessManager.SaveAction(action);
        }

        public static void SaveCustomEventAction(CustomEvent customEvent)
        {
            // Id 0 with Pending status marks a new, unsent action. The local timestamp is the same
            // clock the expiry cutoff in CleanDeadActions compares against.
            SaveAction(new ActionCustomEvent(0, DateTime.Now, ActionStatus.Pending, customEvent));
        }

        public static void SaveAddToShortlistAction(DLL_Track track)
        {
            SaveAction(new ActionAddToShortlist(0, DateTime.Now, ActionStatus.Pending, track));
        }

        public static void SaveInAppMessageReadAction(string messageId, string actionTaken)
        {
            SaveAction(new ActionInAppMessageRead(0, DateTime.Now, ActionStatus.Pending, messageId, actionTaken));
        }

        public static void SaveGetMoreByArtistAction()
        {
            // This and the following Save helpers differ only in the CustomEvent value they pass.
            SaveCustomEventAction(CustomEvent.GetMoreByArtist);
        }

        public static void SaveGetMoreByLabelAction()
        {
            SaveCustomEventAction(CustomEvent.GetMoreByLabel);
        }

        public static void SaveSearchAction()
        {
            SaveCustomEventAction(CustomEvent.Search);
        }

        public static void SaveSearchCancelledAction()
        {
            SaveCustomEventAction(CustomEvent.SearchCancelled);
        }

        public static void SaveSearchFinishedAction()
        {
            SaveCustomEventAction(CustomEvent.SearchFinished);
        }

        public static void SaveGetCancelledAction()
        {
            SaveCustomEventAction(CustomEvent.GetCancelled);
        }

        public static void SaveGetFinishedAction()
        {
            SaveCustomEventAction(CustomEvent.GetFinished);
        }

        public static void SaveGetStoreChartsAction()
        {
            SaveCustomEventAction(CustomEvent.GetStoreCharts);
        }

        public static void SaveGetLatestAction()
        {
            SaveCustomEventAction(CustomEvent.GetLatest);
        }

        public static void SaveGetLatestFollowedAction()
        {
            SaveCustomEventAction(CustomEvent.GetLatestFollowed);
        }

        public static void SaveGetPopularAction()
        {
            SaveCustomEventAction(CustomEvent.GetPopular);
        }

        public static void SaveGetChartPlaylistAction()
        {
            SaveCustomEventAction(CustomEvent.GetChartPlaylist);
        }

        public static void SaveRecheckPricesAction()
        {
            SaveCustomEventAction(CustomEvent.RecheckPrices);
        }
    }
}
