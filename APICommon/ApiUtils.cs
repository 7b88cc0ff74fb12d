using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.Devices;
using log4net;

namespace APICommon
{
    /// <summary>
    /// The client of the vendor API.
    ///
    /// Every operation is an HTTP POST of an XML body to ApiBaseUrl + path, answered with an XML
    /// body (both written and read through SerializerHelper, UTF-8). A status other than 200, no
    /// answer within TimeoutMilliseconds, or an answer that does not read as the expected type is
    /// a failed call. Requests go through the proxy given to SetProxy, or the system's default
    /// proxy (http_proxy under Mono) when none is given.
    ///
    /// path                    request                              answer
    /// ProfileUpdate           ProfileUpdateRequest                 OperationResponse, its Message the XML of a
    ///                                                              ProfileUpdatePiggybackResponse
    /// GetPopularTracks        GetPopularTracksRequest              GetTracksResponse
    /// GetChartTracks          GetChartTracksRequest                GetTracksResponse
    /// GetDJCharts             GetDJChartsRequest                   ArrayOfDJChartData (List of DJChartData)
    /// GetUserShortlistedActionData  GetUserShortlistedActionDataRequest  ArrayOfUserShortlistedTrackActionData
    /// GetAccountDevices       ProfileRequest                       ArrayOfProfileDevicesDataModel
    /// RemoveDevice            ProfileRequest (the device's id)     OperationResponse
    /// LoginWithFacebook       FacebookLoginRequest                 LoginResponse
    /// AutoSync/SendChanges    AutoSyncSendChangesRequest           OperationResponse
    /// AutoSync/GetChanges     AutoSyncGetChangesRequest            AutoSyncChangesResponse
    /// AutoSync/RequestData    ProfileRequest                       OperationResponse
    /// Chat/UserExists         ChatUserRequest                      ChatUserResponse
    /// CheckForUpdate          UpdateCheckRequest                   UpdateCheckResponse; the package at its
    ///                                                              PackageUrl is then fetched with a plain GET
    /// ApplicationReport       ApplicationReport                    OperationResponse
    ///
    /// Actions travel as ApiAction: the action code, date, local id and the payload's XML (the
    /// payload type of each code is the one DataAccessManager stores for it).
    /// </summary>
    public static class ApiUtils
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ApiBaseUrl = "http://api.vendor-site.example/";

        private const int TimeoutMilliseconds = 5000;

        private const string ApplicationInstanceIdPrefix = "TH";

        private static readonly Regex ApplicationInstanceIdFormat = new Regex(@"^TH-[A-Za-z0-9]+-\d+\.\d+\.\d+\.\d+-[A-Za-z0-9]+$");

        private static IWebProxy _proxy;

        public delegate void GetAccountDevicesEndedEventHandler(int responseCode, List<ProfileDevicesDataModel> devices);

        /// <summary>
        /// Raised when GetAccountDevicesData has finished: the HTTP status (-1 when there was no
        /// answer) and the devices (empty when the call failed).
        /// </summary>
        public static event GetAccountDevicesEndedEventHandler GetAccountDevicesEndedEvent;

        /// <summary>
        /// The page size of the popular and chart track lists.
        /// </summary>
        public static int TracksToReturnDuringGet = 50;

        /// <summary>
        /// The proxy for every API call from now on; null goes back to the system's default proxy.
        /// </summary>
        public static void SetProxy(IWebProxy proxy)
        {
            _proxy = proxy;
        }

        /// <summary>
        /// POSTs the request's XML to the operation's path and reads the answer. Throws a
        /// WebException when there is no answer or its status is not 200, and an
        /// InvalidOperationException when the answer is not the expected XML.
        /// </summary>
        public static TResponse Post<TRequest, TResponse>(string operation, TRequest request)
        {
            var body = Encoding.UTF8.GetBytes(SerializerHelper.SerializeToXml(request));

            var httpRequest = (HttpWebRequest)WebRequest.Create(ApiBaseUrl + operation);
            httpRequest.Method = "POST";
            httpRequest.Proxy = _proxy ?? WebRequest.DefaultWebProxy;
            httpRequest.ContentType = "text/xml; charset=utf-8";
            httpRequest.ContentLength = body.Length;
            httpRequest.Timeout = TimeoutMilliseconds;
            httpRequest.ReadWriteTimeout = TimeoutMilliseconds;

            LogWriter.Debug("Calling API operation [" + operation + "]");

            using (var requestStream = httpRequest.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)httpRequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return SerializerHelper.DeserializeFromXml<TResponse>(reader.ReadToEnd());
            }
        }

        public static bool ApplicationInstanceIdIsValid(string applicationInstanceId)
        {
            return !String.IsNullOrEmpty(applicationInstanceId) && ApplicationInstanceIdFormat.IsMatch(applicationInstanceId);
        }

        /// <summary>
        /// "TH-platform-version-salt", the platform being the letters and digits of the platform
        /// identifier's first part (before ':').
        /// </summary>
        public static string GenerateApplicationInstanceIdFromEntity(ApplicationInstanceEntity entity)
        {
            var platform = Regex.Replace((entity.PlatformIdentifier ?? "").Split(':')[0], "[^A-Za-z0-9]", "");

            if (platform.Length == 0)
            {
                platform = "Unknown";
            }

            return String.Join("-", ApplicationInstanceIdPrefix, platform, entity.Version, entity.Salt);
        }

        /// <summary>
        /// Sends the queued actions and gets the instance's profile and in-app messages back; a
        /// failed call gives Success false and the reason in Message.
        /// </summary>
        public static OperationResponse SendApplicationProfileUpdate(string applicationInstanceId, string platformIdentifier, Version coreVersion, string geoLocationCountryCode, List<ActionTracking.Action> actions, int context)
        {
            try
            {
                var request = new ProfileUpdateRequest
                {
                    ApplicationInstanceId = applicationInstanceId,
                    PlatformIdentifier = platformIdentifier,
                    CoreVersion = coreVersion.ToString(),
                    GeoLocationCountryCode = geoLocationCountryCode,
                    Context = context,
                    Actions = ApiAction.FromActions(actions)
                };

                return Post<ProfileUpdateRequest, OperationResponse>("ProfileUpdate", request);
            }
            catch (Exception e)
            {
                return new OperationResponse { Success = false, Message = ErrorHandler.ExtractExceptionInfo(e, "Profile update failed", false) };
            }
        }

        /// <summary>
        /// Throws when the call fails (the caller reports it as a failed fetch).
        /// </summary>
        public static GetTracksResponse GetPopularTracks(List<string> genres, int offset, string applicationInstanceId)
        {
            var request = new GetPopularTracksRequest
            {
                ApplicationInstanceId = applicationInstanceId,
                Genres = genres,
                Offset = offset,
                Count = TracksToReturnDuringGet
            };

            return Post<GetPopularTracksRequest, GetTracksResponse>("GetPopularTracks", request);
        }

        /// <summary>
        /// Throws when the call fails (the caller reports it as a failed fetch).
        /// </summary>
        public static GetTracksResponse GetChartTracks(string chartId, int offset, string applicationInstanceId)
        {
            var request = new GetChartTracksRequest
            {
                ApplicationInstanceId = applicationInstanceId,
                ChartId = chartId,
                Offset = offset,
                Count = TracksToReturnDuringGet
            };

            return Post<GetChartTracksRequest, GetTracksResponse>("GetChartTracks", request);
        }

        /// <summary>
        /// The charts of the genres; empty when the call fails.
        /// </summary>
        public static List<DJChartData> GetDJChartData(List<string> genres)
        {
            try
            {
                return Post<GetDJChartsRequest, List<DJChartData>>("GetDJCharts", new GetDJChartsRequest { Genres = genres });
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed getting DJ charts", false));
                return new List<DJChartData>();
            }
        }

        /// <summary>
        /// The artists ("Artist") or labels ("PublishingLabel") of the tracks the instance has
        /// shortlisted; empty when the call fails.
        /// </summary>
        public static List<UserShortlistedTrackActionData> GetUserShortlistedActionData(string type, string applicationInstanceId)
        {
            try
            {
                var request = new GetUserShortlistedActionDataRequest { ApplicationInstanceId = applicationInstanceId, Type = type };
                return Post<GetUserShortlistedActionDataRequest, List<UserShortlistedTrackActionData>>("GetUserShortlistedActionData", request);
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed getting shortlisted " + type + " data", false));
                return new List<UserShortlistedTrackActionData>();
            }
        }

        /// <summary>
        /// Fetches the profile's devices in the background and raises GetAccountDevicesEndedEvent.
        /// </summary>
        public static void GetAccountDevicesData(int profileId, string applicationInstanceId)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                var responseCode = (int)HttpStatusCode.OK;
                List<ProfileDevicesDataModel> devices;

                try
                {
                    devices = Post<ProfileRequest, List<ProfileDevicesDataModel>>("GetAccountDevices", new ProfileRequest { ProfileId = profileId, ApplicationInstanceId = applicationInstanceId });
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed getting account devices", false));
                    responseCode = GetStatusCode(e);
                    devices = new List<ProfileDevicesDataModel>();
                }

                if (GetAccountDevicesEndedEvent != null)
                {
                    GetAccountDevicesEndedEvent(responseCode, devices);
                }
            });
        }

        /// <summary>
        /// False when the device was not removed or the call failed.
        /// </summary>
        public static bool RemoveDeviceFromAccount(int profileId, string applicationInstanceId)
        {
            try
            {
                var response = Post<ProfileRequest, OperationResponse>("RemoveDevice", new ProfileRequest { ProfileId = profileId, ApplicationInstanceId = applicationInstanceId });
                LogWriter.Debug(response);
                return response.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed removing device [" + applicationInstanceId + "]", false));
                return false;
            }
        }

        private static int GetStatusCode(Exception e)
        {
            var webException = e as WebException;

            if (webException != null && webException.Response is HttpWebResponse)
            {
                return (int)((HttpWebResponse)webException.Response).StatusCode;
            }

            return -1;
        }
    }
}
