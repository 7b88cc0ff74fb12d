namespace Core
{
    /// <summary>
    /// The kind of a notification shown to the user.
    /// </summary>
    public enum NotificationMessage
    {
        General,
        PlaylistTracksSkipped,
        TrackAddedToShortlist
    }
}
