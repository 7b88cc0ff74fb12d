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
    public class CustomFindItOnLink
    {
        public CustomFindItOnLink(string name, string baseUrl, string searchPattern) { }
    }
}
