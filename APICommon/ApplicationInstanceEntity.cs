namespace APICommon
{
    /// <summary>
    /// What an application instance id is made from (see ApiUtils.GenerateApplicationInstanceIdFromEntity).
    /// </summary>
    public class ApplicationInstanceEntity
    {
        public string PlatformIdentifier { get; private set; }
        public string Version { get; private set; }
        public string Salt { get; private set; }

        public ApplicationInstanceEntity(string platformIdentifier, string version, string salt)
        {
            PlatformIdentifier = platformIdentifier;
            Version = version;
            Salt = salt;
        }
    }
}
