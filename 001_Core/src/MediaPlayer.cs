namespace Core
{
    /// <summary>
    /// The player of the previews. The host program implements it over a real player and hands
    /// it to ApplicationLogic; positions and durations are in seconds. A subclass reports what
    /// happens through the Raise methods, as events can only be raised here.
    /// </summary>
    public abstract class MediaPlayer
    {
        public delegate void BufferingStartedEventHandler();
        public delegate void BufferingFinishedEventHandler();
        public delegate void PlayStateChangedEventHandler(MediaPlayerPlayState state);
        public delegate void PositionChangedEventHandler();

        public event BufferingStartedEventHandler BufferingStartedEvent;
        public event BufferingFinishedEventHandler BufferingFinishedEvent;
        public event PlayStateChangedEventHandler PlayStateChangedEvent;
        public event PositionChangedEventHandler PositionChangedEvent;

        public abstract double GetCurrentMediaPosition();
        public abstract double GetDurationOfCurrentMedia();
        public abstract MediaPlayerPlayState GetPlayState();

        /// <summary>
        /// Plays the media set by SetMediaUrl; a failure is thrown as a MediaPlayerException.
        /// </summary>
        public abstract void Play();

        public abstract void Stop();
        public abstract void UnloadMedia();
        public abstract void SetMediaUrl(string url);
        public abstract void SkipForwardBySeconds(double seconds);

        /// <summary>
        /// Detaches every play state handler, so that ApplicationLogic can attach its own once.
        /// </summary>
        public void RemovePlayStateChangeHandler()
        {
            PlayStateChangedEvent = null;
        }

        /// <summary>
        /// Detaches every position handler, so that ApplicationLogic can attach its own once.
        /// </summary>
        public void RemovePositionChangeHandler()
        {
            PositionChangedEvent = null;
        }

        protected void RaiseBufferingStartedEvent()
        {
            if (BufferingStartedEvent != null)
                BufferingStartedEvent();
        }

        protected void RaiseBufferingFinishedEvent()
        {
            if (BufferingFinishedEvent != null)
                BufferingFinishedEvent();
        }

        protected void RaisePlayStateChangedEvent(MediaPlayerPlayState state)
        {
            if (PlayStateChangedEvent != null)
                PlayStateChangedEvent(state);
        }

        protected void RaisePositionChangedEvent()
        {
            if (PositionChangedEvent != null)
                PositionChangedEvent();
        }
    }
}
