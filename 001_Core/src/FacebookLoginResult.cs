namespace Core
{
    /// <summary>
    /// The outcome of FacebookManager.PerformLogin; ErrorCode says why it failed ("MissingEmail"
    /// when the user did not grant the e-mail address).
    /// </summary>
    public class FacebookLoginResult
    {
        public bool LoginSuccessful { get; set; }
        public string ErrorCode { get; set; }
    }
}
