using System;
using System.IO;
using System.Reflection;
using APICommon.Common;
using APICommon.Login;
using Core.WebDialog;
using log4net;
using Newtonsoft.Json.Linq;

namespace Core
{
    /// <summary>
    /// The user's Facebook sign-in, which the vendor account is based on.
    ///
    /// The window opens GetLoginUrl in its web dialog; the sign-in service ends the dialog on
    /// its login success page with the access token in the address's fragment
    /// ("...login_success.html#access_token=...&amp;expires_in=..."), or with "error=access_denied"
    /// when the user cancels. That address is the response data that LoginIsLikely and
    /// PerformLogin read. PerformLogin then reads the user's profile with the token
    /// (graph.../me?fields=id,name,email&amp;access_token=..., answered with the JSON object
    /// {"id", "name", "email"}) and picture (graph.../{id}/picture). The account is kept in the
    /// local store as a FacebookState.
    /// </summary>
    public class FacebookManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // The sign-in service's domain: its dialogs are on www., the profile on graph. Plain
        // http, so a stand-in can answer through the proxy.
        private const string SignInDomain = "facebook.com";
        private const string DialogBaseUrl = "http://www." + SignInDomain;
        private const string GraphBaseUrl = "http://graph." + SignInDomain;
        private const string LoginSuccessUrl = DialogBaseUrl + "/connect/login_success.html";

        // the application's id at the sign-in service (no real key)
        private const string ClientId = "000000000000000";

        private const string AvatarFileName = "FacebookAvatar";

        private readonly DataAccessManager _dataAccessManager;
        private readonly string _applicationDataPath;
        private FacebookState _state;

        public delegate void OpenWebDialogEventHandler(WebDialogSpec webDialogSpec);
        public event OpenWebDialogEventHandler OpenWebDialogEvent;

        public FacebookManager(DataAccessManager dataAccessManager, string applicationDataPath)
        {
            _dataAccessManager = dataAccessManager;
            _applicationDataPath = applicationDataPath;

            try
            {
                _state = _dataAccessManager.LoadFacebookState();
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading FacebookState", false));
                _state = new FacebookState();
            }
        }

        public bool IsConnected()
        {
            return !String.IsNullOrEmpty(_state.UserId) && !String.IsNullOrEmpty(_state.AccessToken);
        }

        public string GetUserId()
        {
            return _state.UserId;
        }

        public string GetUsersName()
        {
            return _state.Name;
        }

        public string GetUsersEmailAddress()
        {
            return _state.EmailAddress;
        }

        public string GetUserAvatarPath()
        {
            return !String.IsNullOrEmpty(_state.AvatarPath) && File.Exists(_state.AvatarPath) ? _state.AvatarPath : null;
        }

        public string GetFanpageUrl()
        {
            return DialogBaseUrl + "/Trackhunter";
        }

        public string GetLoginUrl()
        {
            return DialogBaseUrl + "/dialog/oauth" +
                   "?client_id=" + ClientId +
                   "&redirect_uri=" + StringHelper.URLEncode(LoginSuccessUrl) +
                   "&response_type=token&scope=email&display=popup";
        }

        public string GetLogoutUrl()
        {
            return DialogBaseUrl + "/logout.php" +
                   "?next=" + StringHelper.URLEncode(LoginSuccessUrl) +
                   "&access_token=" + StringHelper.URLEncode(_state.AccessToken ?? "");
        }

        public bool URLIsFacebookCancelLoginUrl(string url)
        {
            return url != null && url.StartsWith(LoginSuccessUrl, StringComparison.OrdinalIgnoreCase) && url.Contains("error=access_denied");
        }

        public bool LoginIsLikely(string responseData)
        {
            return responseData != null && responseData.StartsWith(LoginSuccessUrl, StringComparison.OrdinalIgnoreCase) && responseData.Contains("access_token=");
        }

        /// <summary>
        /// Takes the access token from the response data and reads the user's profile with it.
        /// </summary>
        public FacebookLoginResult PerformLogin(string responseData)
        {
            var accessToken = GetResponseParameter(responseData, "access_token");

            if (String.IsNullOrEmpty(accessToken))
            {
                return new FacebookLoginResult { LoginSuccessful = false, ErrorCode = "MissingAccessToken" };
            }

            string userId, name, emailAddress;

            try
            {
                var profile = JObject.Parse(new ContentFetcher().GetContent(GraphBaseUrl + "/me?fields=id,name,email&access_token=" + StringHelper.URLEncode(accessToken)));
                userId = (string)profile["id"];
                name = (string)profile["name"];
                emailAddress = (string)profile["email"];
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed reading the Facebook profile", false));
                return new FacebookLoginResult { LoginSuccessful = false, ErrorCode = "ProfileUnavailable" };
            }

            if (String.IsNullOrEmpty(userId))
            {
                return new FacebookLoginResult { LoginSuccessful = false, ErrorCode = "ProfileUnavailable" };
            }

            if (String.IsNullOrEmpty(emailAddress))
            {
                return new FacebookLoginResult { LoginSuccessful = false, ErrorCode = "MissingEmail" };
            }

            _state = new FacebookState
            {
                UserId = userId,
                Name = name,
                EmailAddress = emailAddress,
                AccessToken = accessToken,
                AvatarPath = ContentFetcher.DownloadCoverArtFromURL(GraphBaseUrl + "/" + StringHelper.URLEncode(userId) + "/picture", Path.Combine(_applicationDataPath, AvatarFileName))
            };

            SaveState();
            LogWriter.Info("Logged in to Facebook UserId[" + userId + "]");

            return new FacebookLoginResult { LoginSuccessful = true };
        }

        public void ClearLogin()
        {
            if (GetUserAvatarPath() != null)
            {
                try
                {
                    File.Delete(_state.AvatarPath);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed deleting avatar [" + _state.AvatarPath + "]", false));
                }
            }

            _state = new FacebookState();
            TrackhunterApiLoginManager.IsLoggedIn = false;
            SaveState();
        }

        public void SaveState()
        {
            _dataAccessManager.SaveFacebookState(_state);
        }

        public void ShareTrackWithDialog(string title, string url)
        {
            OpenShareDialog(title, url);
        }

        public void ShareTrackhunterWithDialog()
        {
            OpenShareDialog("Trackhunter", "http://www.vendor-site.example/");
        }

        // The share dialog ends on the same login success page as the sign-in, so the window
        // handles it as a Facebook dialog.
        private void OpenShareDialog(string title, string link)
        {
            if (OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(new WebDialogSpec
                {
                    Action = WebDialogActions.FacebookShare,
                    Title = "Share on Facebook",
                    URL = DialogBaseUrl + "/dialog/feed" +
                          "?app_id=" + ClientId +
                          "&link=" + StringHelper.URLEncode(link) +
                          "&name=" + StringHelper.URLEncode(title) +
                          "&redirect_uri=" + StringHelper.URLEncode(LoginSuccessUrl) +
                          "&display=popup"
                });
            }
        }

        // the parameters are in the fragment of the address (or its query string)
        private static string GetResponseParameter(string responseData, string name)
        {
            if (String.IsNullOrEmpty(responseData))
            {
                return null;
            }

            var start = responseData.IndexOf('#');

            if (start < 0)
            {
                start = responseData.IndexOf('?');
            }

            return start < 0 ? null : Utils.ParseQueryString(responseData.Substring(start + 1), true)[name];
        }
    }
}
