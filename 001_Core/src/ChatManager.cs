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
    public static class ChatManager
    {
        public static int UnreadMessageCount { get; set; }
        public static bool DoesUserExist(string applicationInstanceId) { throw new NotImplementedException(); }
        public static string GetSafeUserId(string applicationInstanceId) { throw new NotImplementedException(); }
        public static void Cleanup() { throw new NotImplementedException(); }
    }
}
