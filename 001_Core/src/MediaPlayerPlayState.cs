namespace Core
{
    /// <summary>
    /// The state of the media player. The values follow the order of Windows Media Player's play
    /// states (Ended is its "media ended"), so a player built on it can cast its state number.
    /// </summary>
    public enum MediaPlayerPlayState
    {
        Undefined = 0,
        Stopped = 1,
        Paused = 2,
        Playing = 3,
        ScanForward = 4,
        ScanReverse = 5,
        Buffering = 6,
        Waiting = 7,
        Ended = 8,
        Transitioning = 9,
        Ready = 10,
        Reconnecting = 11,
        Last = 12
    }
}
