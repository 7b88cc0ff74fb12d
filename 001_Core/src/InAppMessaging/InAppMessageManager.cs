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

namespace Core.InAppMessaging
{
    public static class InAppMessageManager
    {
        public static void SetupManager(Core.ApplicationLogic applicationLogic, Core.DataAccessManager dataAccessManager) { throw new NotImplementedException(); }
        public static APICommon.InAppMessaging.InAppMessage GetMessage() { throw new NotImplementedException(); }
        public static void MarkMessageRead(string messageId) { throw new NotImplementedException(); }
        public static void MarkMessageActionTaken(string messageId, string actionTaken) { throw new NotImplementedException(); }
        public static void QueueMessages(List<APICommon.InAppMessaging.InAppMessage> messages) { throw new NotImplementedException(); }
    }
}
