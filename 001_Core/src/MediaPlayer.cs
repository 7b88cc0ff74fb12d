// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;
using APICommon.ActionTracking;
using APICommon.InAppMessaging;
using APICommon.TrackDatasourceConfig;
using APICommon.Devices;

namespace Core
{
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
        public abstract void Play();
        public abstract void Stop();
        public abstract void UnloadMedia();
        public abstract void SetMediaUrl(string url);
        public abstract void SkipForwardBySeconds(double seconds);
        public abstract void RemovePlayStateChangeHandler();
        public abstract void RemovePositionChangeHandler();
    }
}
