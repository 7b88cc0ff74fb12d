namespace Core
{
    /// <summary>
    /// One track of a release as the release-list endpoint returns it (see WPPData); the field
    /// names are the JSON keys. The price is the store's euro amount as text.
    /// </summary>
    public class WPPReleaseTrack
    {
        public string name;
        public string title;
        public int bpm;
        public string path;
        public string price;
        public string track_id;
    }
}
