// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon.Devices
{
    public class ProfileDevicesDataModel
    {
        public DateTime LastUsed { get; set; }
    }
}
