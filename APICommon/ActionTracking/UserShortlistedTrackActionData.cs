namespace APICommon.ActionTracking
{
    /// <summary>
    /// An artist or label the user has shortlisted tracks by, with how many.
    /// </summary>
    public class UserShortlistedTrackActionData
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
