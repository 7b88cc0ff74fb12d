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
    public class FacebookManager
    {
        public FacebookManager(DataAccessManager dataAccessManager, string applicationDataPath) { }
        public delegate void OpenWebDialogEventHandler(Core.WebDialog.WebDialogSpec webDialogSpec);
        public event OpenWebDialogEventHandler OpenWebDialogEvent;
        public void ClearLogin() { throw new NotImplementedException(); }
        public string GetFanpageUrl() { throw new NotImplementedException(); }
        public string GetUserAvatarPath() { throw new NotImplementedException(); }
        public string GetUserId() { throw new NotImplementedException(); }
        public string GetUsersEmailAddress() { throw new NotImplementedException(); }
        public string GetUsersName() { throw new NotImplementedException(); }
        public bool IsConnected() { throw new NotImplementedException(); }
        public bool LoginIsLikely(string responseData) { throw new NotImplementedException(); }
        public FacebookLoginResult PerformLogin(string responseData) { throw new NotImplementedException(); }
        public string GetLoginUrl() { throw new NotImplementedException(); }
        public string GetLogoutUrl() { throw new NotImplementedException(); }
        public void SaveState() { throw new NotImplementedException(); }
        public void ShareTrackWithDialog(string title, string url) { throw new NotImplementedException(); }
        public void ShareTrackhunterWithDialog() { throw new NotImplementedException(); }
        public bool URLIsFacebookCancelLoginUrl(string url) { throw new NotImplementedException(); }
    }
}
