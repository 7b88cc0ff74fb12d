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
    public static class FixManager
    {
        public delegate void FixActionEventHandler(FixActionCode code, string message);
        public static event FixActionEventHandler FixActionEvent;
        public static void PerformApplyFix(string code, ApplicationLogic applicationLogic) { throw new NotImplementedException(); }
    }
}
