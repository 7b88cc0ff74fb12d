namespace Core.WebDialog
{
    /// <summary>
    /// A web page for the program to show in its browser dialog: URL is opened with PostData (a
    /// form-encoded body; null or empty for a GET) and Headers (extra request headers, one
    /// "Name: value" per line). Action tells the program what to report back when the page
    /// navigates.
    /// </summary>
    public class WebDialogSpec
    {
        public WebDialogActions Action { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public string PostData { get; set; }
        public string Headers { get; set; }
    }
}
