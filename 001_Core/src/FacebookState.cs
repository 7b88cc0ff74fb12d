namespace Core
{
    /// <summary>
    /// The connected Facebook account, kept in the local store as XML between runs.
    /// </summary>
    public class FacebookState
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public string AccessToken { get; set; }
        public string AvatarPath { get; set; }
    }
}
