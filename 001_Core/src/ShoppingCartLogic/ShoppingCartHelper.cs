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

namespace Core.ShoppingCartLogic
{
    public static class ShoppingCartHelper
    {
        public static void SetAppLogic(Core.ApplicationLogic applicationLogic) { throw new NotImplementedException(); }
    }
}
