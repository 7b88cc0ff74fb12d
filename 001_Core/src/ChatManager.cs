using System;
using System.Reflection;
using System.Text.RegularExpressions;
using APICommon;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// The user's chat account at the vendor: whether it exists and how many messages are unread,
    /// as the vendor API reports them.
    /// </summary>
    public static class ChatManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static int? _unreadMessageCount;

        /// <summary>
        /// The unread count of the instance's chat user, asked once a run (0 when that fails).
        /// ApplicationLogic asks DoesUserExist only until the chat user is known, so a run that has
        /// not asked yet asks here.
        /// </summary>
        public static int UnreadMessageCount
        {
            get
            {
                if (!_unreadMessageCount.HasValue)
                {
                    DoesUserExist(ApplicationLogic.ApplicationInstanceId);
                }
                return _unreadMessageCount ?? 0;
            }
            set { _unreadMessageCount = value; }
        }

        /// <summary>
        /// Asks the vendor API whether the instance has a chat user, and takes its unread count;
        /// false when the call fails.
        /// </summary>
        public static bool DoesUserExist(string applicationInstanceId)
        {
            try
            {
                var response = ApiUtils.Post<ChatUserRequest, ChatUserResponse>("Chat/UserExists", new ChatUserRequest { ApplicationInstanceId = applicationInstanceId });
                UnreadMessageCount = response.UnreadMessageCount;
                return response.Exists;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed checking chat user", false));
                UnreadMessageCount = 0;
                return false;
            }
        }

        /// <summary>
        /// The chat user id of an instance: its id with only letters and digits, in lower case.
        /// </summary>
        public static string GetSafeUserId(string applicationInstanceId)
        {
            return Regex.Replace(applicationInstanceId ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();
        }

        public static void Cleanup()
        {
            _unreadMessageCount = null;
        }
    }
}
