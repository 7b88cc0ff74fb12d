// STAND-IN for the Windows Media Player interop (Interop.WMPLib), which needs Windows. Only the
// members the program's player calls are here. It makes no sound: it reads the file or URL whole
// (URLs through WebRequest.DefaultWebProxy), reports a read failure as a media error, then moves
// the position on in real time for as long as the data lasts at 128 kbit/s, and ends.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace WMPLib
{
    /// <summary>
    /// The play states the stand-in passes through, numbered as Windows Media Player numbers them.
    /// </summary>
    public enum WMPPlayState
    {
        /// <summary>
        /// Windows Media Player also defines play states that this stub lacks and never reports,
        /// such as wmppsPaused (2), wmppsTransitioning (9) and wmppsReady (10).
        /// </summary>
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPlaying = 3,
        wmppsBuffering = 6,
        wmppsMediaEnded = 8
    }

    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(int NewState);

    public delegate void _WMPOCXEvents_PositionChangeEventHandler(double oldPosition, double newPosition);

    public delegate void _WMPOCXEvents_BufferingEventHandler(bool Start);

    public delegate void _WMPOCXEvents_MediaErrorEventHandler(object pMediaObject);

    /// <summary>
    /// The real IWMPControls also has pause(), fastForward() and other members; this stub offers
    /// only the position, play and stop.
    /// </summary>
    public interface IWMPControls
    {
        double currentPosition { get; set; }

        void play();

        void stop();
    }

    public interface IWMPMedia
    {
        string sourceURL { get; }

        /// <summary>
        /// Seconds; 0 until the data has been read.
        /// </summary>
        double duration { get; }
    }

    public interface IWMPMedia2 : IWMPMedia
    {
        IWMPErrorItem Error { get; }
    }

    public interface IWMPErrorItem
    {
        int errorCode { get; }

        string errorDescription { get; }
    }

    public class WindowsMediaPlayer : IWMPControls
    {
        /// <summary>
        /// The code the stand-in reports for a source it could not read.
        /// </summary>
        public const int SourceNotReadableErrorCode = unchecked((int)0xC00D1197);

        private const double BytesPerSecond = 128000 / 8.0;
        private const int TickMilliseconds = 200;

        private readonly object _lock = new object();
        private int _generation;
        private double _position;
        private Media _media;
        private WMPPlayState _playState = WMPPlayState.wmppsUndefined;

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;
        public event _WMPOCXEvents_PositionChangeEventHandler PositionChange;
        public event _WMPOCXEvents_BufferingEventHandler Buffering;
        public event _WMPOCXEvents_MediaErrorEventHandler MediaError;

        /// <summary>
        /// Setting it stops what plays and loads the new source; play() starts it.
        /// </summary>
        public string URL
        {
            get { return _media == null ? "" : _media.sourceURL; }
            // Windows Media Player starts playing as soon as URL is set while settings.autoStart
            // is true, which is its default; this stub has no settings object and only loads the
            // source.
            set
            {
                stop();
                _media = new Media(value);
            }
        }

        public IWMPControls controls { get { return this; } }

        public IWMPMedia currentMedia { get { return _media; } }

        public WMPPlayState playState { get { return _playState; } }

        public double currentPosition
        {
            get
            {
                lock (_lock)
                {
                    return _position;
                }
            }
            set
            {
                double oldPosition;
                lock (_lock)
                {
                    oldPosition = _position;
                    _position = Math.Max(0, value);
                }

                if (PositionChange != null)
                    PositionChange(oldPosition, value);
            }
        }

        public void play()
        {
            var media = _media;
            if (media == null)
                return;

            int generation;
            lock (_lock)
            {
                generation = ++_generation;
                _position = 0;
            }

            // Run raises the play-state, buffering and media-error events on this background
            // thread, whereas Windows Media Player delivers its COM events on the thread that
            // created the player.
            new Thread(() => Run(media, generation)) { IsBackground = true, Name = "WMPLib stand-in" }.Start();
        }

        public void stop()
        {
            lock (_lock)
            {
                _generation++;
                _position = 0;
            }

            if (_playState != WMPPlayState.wmppsStopped && _playState != WMPPlayState.wmppsUndefined)
                SetPlayState(WMPPlayState.wmppsStopped);
        }

        public void close()
        {
            stop();
            _media = null;
        }

        private bool IsCurrent(int generation)
        {
            lock (_lock)
            {
                return generation == _generation;
            }
        }

        private void SetPlayState(WMPPlayState state)
        {
            _playState = state;

            if (PlayStateChange != null)
                PlayStateChange((int)state);
        }

        private void Run(Media media, int generation)
        {
            SetPlayState(WMPPlayState.wmppsBuffering);
            if (Buffering != null)
                Buffering(true);

            long length;
            try
            {
                length = ReadLength(media.sourceURL);
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation))
                    return;

                media.Error = new ErrorItem(SourceNotReadableErrorCode, e.Message);
                SetPlayState(WMPPlayState.wmppsStopped);
                if (MediaError != null)
                    MediaError(media);
                return;
            }

            if (!IsCurrent(generation))
                return;

            media.duration = length / BytesPerSecond;
            if (Buffering != null)
                Buffering(false);
            SetPlayState(WMPPlayState.wmppsPlaying);

            var last = DateTime.UtcNow;
            while (true)
            {
                Thread.Sleep(TickMilliseconds);

                lock (_lock)
                {
                    if (generation != _generation)
                        return;

                    var now = DateTime.UtcNow;
                    _position += (now - last).TotalSeconds;
                    last = now;

                    if (_position < media.duration)
                        continue;

                    _position = media.duration;
                }

                SetPlayState(WMPPlayState.wmppsMediaEnded);
                return;
            }
        }

        /// <summary>
        /// Reads the source whole and returns its length in bytes.
        /// </summary>
        private static long ReadLength(string url)
        {
            Uri uri;
            Stream stream;
            WebResponse response = null;

            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile && !uri.IsUnc)
            {
                var request = WebRequest.Create(uri);
                request.Proxy = WebRequest.DefaultWebProxy;
                response = request.GetResponse();
                stream = response.GetResponseStream();
            }
            else
            {
                stream = File.OpenRead(uri != null && uri.IsFile ? uri.LocalPath : url);
            }

            using (response)
            using (stream)
            {
                var buffer = new byte[65536];
                long length = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    length += read;
                }

                return length;
            }
        }

        private class Media : IWMPMedia2
        {
            public Media(string sourceURL)
            {
                this.sourceURL = sourceURL;
            }

            public string sourceURL { get; private set; }

            public double duration { get; set; }

            public IWMPErrorItem Error { get; set; }
        }

        private class ErrorItem : IWMPErrorItem
        {
            public ErrorItem(int errorCode, string errorDescription)
            {
                this.errorCode = errorCode;
                this.errorDescription = errorDescription;
            }

            public int errorCode { get; private set; }

            public string errorDescription { get; private set; }
        }
    }
}
