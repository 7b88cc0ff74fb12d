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

namespace Core.ActionTracking
{
    public static class ActionManager
    {
        public static void SetDataAccessManager(Core.DataAccessManager dataAccessManager) { throw new NotImplementedException(); }
        public static void CleanDeadActions() { throw new NotImplementedException(); }
        public static void SaveCustomEventAction(CustomEvent customEvent) { throw new NotImplementedException(); }
        public static List<APICommon.ActionTracking.Action> GetActionsToConsumeRemotely() { throw new NotImplementedException(); }
        public static void MarkActionsConsumed(List<APICommon.ActionTracking.Action> actions) { throw new NotImplementedException(); }
        public static void SaveAddToShortlistAction(DLL_Track track) { throw new NotImplementedException(); }
        public static void SaveGetMoreByArtistAction() { throw new NotImplementedException(); }
        public static void SaveGetMoreByLabelAction() { throw new NotImplementedException(); }
        public static void SaveSearchAction() { throw new NotImplementedException(); }
        public static void SaveSearchCancelledAction() { throw new NotImplementedException(); }
        public static void SaveSearchFinishedAction() { throw new NotImplementedException(); }
        public static void SaveGetCancelledAction() { throw new NotImplementedException(); }
        public static void SaveGetFinishedAction() { throw new NotImplementedException(); }
        public static void SaveGetStoreChartsAction() { throw new NotImplementedException(); }
        public static void SaveGetLatestAction() { throw new NotImplementedException(); }
        public static void SaveGetLatestFollowedAction() { throw new NotImplementedException(); }
        public static void SaveGetPopularAction() { throw new NotImplementedException(); }
        public static void SaveGetChartPlaylistAction() { throw new NotImplementedException(); }
        public static void SaveRecheckPricesAction() { throw new NotImplementedException(); }
    }
}
