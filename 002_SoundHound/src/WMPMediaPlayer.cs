/*
 * Adapts a Windows Media Player object to the MediaPlayer base class. The constructor turns the
 * player's play-state, position, buffering and error events into the base class's events. The
 * overrides pass each control call straight to the player. Load and play failures are thrown again
 * as MediaPlayerException with the URL in the message.
 */
using System;
using Core;
using WMPLib;

namespace SoundHound
{
    /// <summary>
    /// The previews' player over Windows Media Player. Its play states are numbered as
    /// MediaPlayerPlayState's, so they pass through by number. Media errors go to the handler set
    /// with SetErrorHandler, which is ApplicationLogic.MediaPlayerErrorHandler once it exists.
    /// </summary>
    public class WMPMediaPlayer : MediaPlayer
    {
        private readonly WindowsMediaPlayer _player = new WindowsMediaPlayer();
        private Action<MediaPlayerError> _errorHandler;

        public WMPMediaPlayer()
        {
            _player.PlayStateChange += newState => RaisePlayStateChangedEvent((MediaPlayerPlayState)newState);
            // The old and new positions are dropped; listeners read the position back through
            // GetCurrentMediaPosition.
            _player.PositionChange += (oldPosition, newPosition) => RaisePositionChangedEvent();
            // The single Buffering flag is split into two events: true raises the started event,
            // false the finished one.
            _player.Buffering += start =>
            {
                if (start)
                    RaiseBufferingStartedEvent();
                else
                    RaiseBufferingFinishedEvent();
            };
            _player.MediaError += PlayerMediaError;
        }

        public void SetErrorHandler(Action<MediaPlayerError> errorHandler)
        {
            _errorHandler = errorHandler;
        }

        public override double GetCurrentMediaPosition()
        {
            return _player.controls.currentPosition;
        }

        public override double GetDurationOfCurrentMedia()
        {
            // Gives 0 rather than failing when no media is loaded.
            return _player.currentMedia == null ? 0 : _player.currentMedia.duration;
        }

        public override MediaPlayerPlayState GetPlayState()
        {
            return (MediaPlayerPlayState)(int)_player.playState;
        }

        public override void Play()
        {
            try
            {
                _player.controls.play();
            }
            catch (Exception e)
            {
                // _player.URL is the address last passed to SetMediaUrl, so the message names the
                // media that failed.
                throw new MediaPlayerException("Failed playing [" + _player.URL + "]", e);
            }
        }

        public override void Stop()
        {
            _player.controls.stop();
        }

        public override void UnloadMedia()
        {
            _player.close();
        }

        public override void SetMediaUrl(string url)
        {
            try
            {
                _player.URL = url;
            }
            catch (Exception e)
            {
                throw new MediaPlayerException("Failed loading [" + url + "]", e);
            }
        }

        public override void SkipForwardBySeconds(double seconds)
        {
            // Moves relative to the current position, so a negative value moves back.
            _player.controls.currentPosition += seconds;
        }

        private void PlayerMediaError(object mediaObject)
        {
            var media = (IWMPMedia2)mediaObject;

            // Errors that arrive before any handler is set are dropped.
            if (_errorHandler != null)
            {
                // Every error is reported as SourceNotFound whatever its cause; the player's own
                // code and description travel with it.
                _errorHandler(new MediaPlayerError
                {
                    commonError = MediaPlayerCommonError.SourceNotFound,
                    errorCode = media.Error.errorCode,
                    errorMessage = media.Error.errorDescription,
                    sourceURL = media.sourceURL
                });
            }
        }
    }
}
