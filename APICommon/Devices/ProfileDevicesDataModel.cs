using System;

namespace APICommon.Devices
{
    /// <summary>
    /// An application instance signed in to the profile, as the vendor API lists it.
    /// </summary>
    public class ProfileDevicesDataModel
    {
        public string ApplicationInstanceId { get; set; }
        public string PlatformIdentifier { get; set; }
        public DateTime LastUsed { get; set; }
    }
}
