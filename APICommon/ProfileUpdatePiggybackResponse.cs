using System.Collections.Generic;
using APICommon.InAppMessaging;

namespace APICommon
{
    /// <summary>
    /// What the profile update brings back, carried as XML in OperationResponse.Message.
    /// </summary>
    public class ProfileUpdatePiggybackResponse
    {
        public TrackhunterAPI.ApplicationProfile RemoteAppProfile { get; set; }
        public List<InAppMessage> InAppMessages { get; set; }
    }
}
