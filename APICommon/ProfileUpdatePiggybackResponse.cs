// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;
using APICommon.ActionTracking;
using APICommon.Devices;
using APICommon.InAppMessaging;

namespace APICommon
{
    public class ProfileUpdatePiggybackResponse
    {
        public TrackhunterAPI.ApplicationProfile RemoteAppProfile { get; set; }
        public List<APICommon.InAppMessaging.InAppMessage> InAppMessages { get; set; }
    }
}
