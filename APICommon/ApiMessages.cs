using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.ActionTracking;
using APICommon.Common;

namespace APICommon
{
    // The request and answer bodies of the vendor API (see the list at the top of ApiUtils).
    // Each is sent and read as XML through SerializerHelper.

    /// <summary>
    /// An action as it travels to and from the API: its payload is the payload's XML, the same
    /// XML the local store keeps for that action code.
    /// </summary>
    public class ApiAction
    {
        public long Id { get; set; }
        public ActionCode Code { get; set; }
        public DateTime Date { get; set; }
        public string Data { get; set; }

        public static ApiAction FromAction(ActionTracking.Action action)
        {
            return new ApiAction
            {
                Id = action.ID,
                Code = action.Code,
                Date = action.Date,
                Data = SerializePayload(action.Data)
            };
        }

        public static List<ApiAction> FromActions(List<ActionTracking.Action> actions)
        {
            var apiActions = new List<ApiAction>();

            if (actions != null)
            {
                foreach (var action in actions)
                {
                    apiActions.Add(FromAction(action));
                }
            }

            return apiActions;
        }

        // the payload is held as object, so SerializerHelper is called for its run-time type
        private static string SerializePayload(object data)
        {
            if (data == null)
            {
                return null;
            }

            var serializeMethod = typeof(SerializerHelper).GetMethod("SerializeToXml").MakeGenericMethod(data.GetType());

            try
            {
                return (string)serializeMethod.Invoke(null, new[] { data });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    public class ProfileUpdateRequest
    {
        public string ApplicationInstanceId { get; set; }
        public string PlatformIdentifier { get; set; }
        public string CoreVersion { get; set; }
        public string GeoLocationCountryCode { get; set; }
        public int Context { get; set; }
        public List<ApiAction> Actions { get; set; }
    }

    public class GetPopularTracksRequest
    {
        public string ApplicationInstanceId { get; set; }
        public List<string> Genres { get; set; }
        public int Offset { get; set; }
        public int Count { get; set; }
    }

    public class GetChartTracksRequest
    {
        public string ApplicationInstanceId { get; set; }
        public string ChartId { get; set; }
        public int Offset { get; set; }
        public int Count { get; set; }
    }

    public class GetDJChartsRequest
    {
        public List<string> Genres { get; set; }
    }

    public class GetUserShortlistedActionDataRequest
    {
        public string ApplicationInstanceId { get; set; }

        /// <summary>
        /// "Artist" or "PublishingLabel".
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// A call about the account (profile) from one application instance.
    /// </summary>
    public class ProfileRequest
    {
        public int ProfileId { get; set; }
        public string ApplicationInstanceId { get; set; }
    }

    public class FacebookLoginRequest
    {
        public string FacebookUserId { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public string ApplicationInstanceId { get; set; }

        /// <summary>
        /// The profile this instance had so far, -1 when none.
        /// </summary>
        public int ProfileId { get; set; }
    }

    public class LoginResponse
    {
        public int ProfileId { get; set; }
    }

    public class AutoSyncSendChangesRequest
    {
        public int ProfileId { get; set; }
        public string ApplicationInstanceId { get; set; }
        public List<ApiAction> Changes { get; set; }
    }

    public class AutoSyncGetChangesRequest
    {
        public int ProfileId { get; set; }
        public string ApplicationInstanceId { get; set; }
        public int MaxChanges { get; set; }
    }

    public class AutoSyncChangesResponse
    {
        /// <summary>
        /// The changes the account's other instances sent, oldest first.
        /// </summary>
        public List<ApiAction> Changes { get; set; }

        /// <summary>
        /// More changes are waiting than were returned.
        /// </summary>
        public bool MoreAvailable { get; set; }

        /// <summary>
        /// Another instance of the account asked for this instance's data.
        /// </summary>
        public bool DataRequested { get; set; }
    }

    public class ChatUserRequest
    {
        public string ApplicationInstanceId { get; set; }
    }

    public class ChatUserResponse
    {
        public bool Exists { get; set; }
        public int UnreadMessageCount { get; set; }
    }

    public class UpdateCheckRequest
    {
        public string PlatformIdentifier { get; set; }
        public string CurrentVersion { get; set; }
    }

    public class UpdateCheckResponse
    {
        public string LatestVersion { get; set; }

        /// <summary>
        /// Where the latest version's package is fetched from (a plain GET).
        /// </summary>
        public string PackageUrl { get; set; }
    }

    /// <summary>
    /// The application report: written to a file by Utils.CreateApplicationReport and sent as is.
    /// </summary>
    public class ApplicationReport
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public string EmailAddress { get; set; }
        public string Description { get; set; }
        public string ExceptionInfo { get; set; }
        public string Versions { get; set; }
        public string OperatingSystem { get; set; }
        public DLL_Settings Settings { get; set; }
    }
}
