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

namespace Core.WebDialog
{
    public class WebDialogSpec
    {
        public WebDialogActions Action { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public string PostData { get; set; }
        public string Headers { get; set; }
    }
}
