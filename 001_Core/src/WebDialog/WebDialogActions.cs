namespace Core.WebDialog
{
    /// <summary>
    /// What a web dialog is for. The Facebook dialogs report their navigations back to
    /// ApplicationLogic (LoginToFacebook, PerformFacebookDisconnect); the others only show a page.
    /// </summary>
    public enum WebDialogActions
    {
        NewsletterSignup,
        SendFeedback,
        FacebookLogin,
        FacebookLogout,
        FacebookShare
    }
}
