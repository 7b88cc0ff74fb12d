namespace Core
{
    /// <summary>
    /// The errors of the media player that ApplicationLogic handles by kind; any other error is
    /// Other and is told by its error code.
    /// </summary>
    public enum MediaPlayerCommonError
    {
        Other,
        SourceNotFound
    }
}
