// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon.Login
{
    public static class TrackhunterApiLoginManager
    {
        public static bool IsLoggedIn { get; set; }
        public static int LoginWithFacebook(string facebookUserId, string usersName, string emailAddress, string applicationInstanceId, int profileId) { throw new NotImplementedException(); }
    }
}
