using System;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace APICommon.Login
{
    /// <summary>
    /// Signs the instance in to the vendor API with the user's Facebook identity.
    /// </summary>
    public static class TrackhunterApiLoginManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsLoggedIn { get; set; }

        /// <summary>
        /// The profile id the vendor API gives the user, or -1 when the sign-in failed.
        /// </summary>
        public static int LoginWithFacebook(string facebookUserId, string usersName, string emailAddress, string applicationInstanceId, int profileId)
        {
            var request = new FacebookLoginRequest
            {
                FacebookUserId = facebookUserId,
                Name = usersName,
                EmailAddress = emailAddress,
                ApplicationInstanceId = applicationInstanceId,
                ProfileId = profileId
            };

            try
            {
                var response = ApiUtils.Post<FacebookLoginRequest, LoginResponse>("LoginWithFacebook", request);
                IsLoggedIn = response.ProfileId > -1;
                LogWriter.Info("Logged in to the API ProfileId[" + response.ProfileId + "]");
                return IsLoggedIn ? response.ProfileId : -1;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed logging in to the API", false));
                IsLoggedIn = false;
                return -1;
            }
        }
    }
}
