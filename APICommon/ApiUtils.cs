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
    public static class ApiUtils
    {
        public delegate void GetAccountDevicesEndedEventHandler(int responseCode, List<ProfileDevicesDataModel> devices);
        public static event GetAccountDevicesEndedEventHandler GetAccountDevicesEndedEvent;
        public static int TracksToReturnDuringGet;
        public static void GetAccountDevicesData(int profileId, string applicationInstanceId) { throw new NotImplementedException(); }
        public static bool RemoveDeviceFromAccount(int profileId, string applicationInstanceId) { throw new NotImplementedException(); }
        public static bool ApplicationInstanceIdIsValid(string applicationInstanceId) { throw new NotImplementedException(); }
        public static string GenerateApplicationInstanceIdFromEntity(ApplicationInstanceEntity entity) { throw new NotImplementedException(); }
        public static OperationResponse SendApplicationProfileUpdate(string applicationInstanceId, string platformIdentifier, Version coreVersion, string geoLocationCountryCode, List<APICommon.ActionTracking.Action> actions, int context) { throw new NotImplementedException(); }
        public static void SetProxy(IWebProxy proxy) { throw new NotImplementedException(); }
        public static List<DJChartData> GetDJChartData(List<string> genres) { throw new NotImplementedException(); }
        public static List<UserShortlistedTrackActionData> GetUserShortlistedActionData(string type, string applicationInstanceId) { throw new NotImplementedException(); }
        public static GetTracksResponse GetPopularTracks(List<string> genres, int offset, string applicationInstanceId) { throw new NotImplementedException(); }
        public static GetTracksResponse GetChartTracks(string chartId, int offset, string applicationInstanceId) { throw new NotImplementedException(); }
    }
}
