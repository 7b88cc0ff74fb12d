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

namespace Core.TrackDatasourceConfiguration
{
    public static class TrackDatasourceConfigFactory
    {
        public static void Initialise(Core.DataAccessManager dataAccessManager) { throw new NotImplementedException(); }
        public static List<Core.TrackDatasource> CreateDatasourceList(DLL_Settings settings, Version codeVersion) { throw new NotImplementedException(); }
    }
}
