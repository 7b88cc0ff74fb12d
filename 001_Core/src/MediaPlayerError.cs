namespace Core
{
    /// <summary>
    /// An error of the media player, handed to ApplicationLogic.MediaPlayerErrorHandler.
    /// errorCode is the player's own code and sourceURL the preview it was playing.
    /// </summary>
    public class MediaPlayerError
    {
        public MediaPlayerCommonError commonError;
        public int errorCode;
        public string errorMessage;
        public string sourceURL;
    }
}
