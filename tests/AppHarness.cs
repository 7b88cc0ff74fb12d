/*
 * Builds the harness the tests run the program through: TestEnvironmentSettings roots every path
 * in one data folder, RecordingMediaPlayer and RecordingAudioConverter take the place of playback
 * and conversion while keeping what they were asked to do, and AppSession starts ApplicationLogic
 * on that folder. AppSession applies any settings, runs a storage migration if one is required,
 * loads the track lists and runs the startup checks. It waits after each background step because
 * BackgroundJobManager is polled as one process-wide state. Its Dispose waits again before
 * closing, and it deletes only a folder it created itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using APICommon.Common;
using Core;

namespace Tests
{
    /// <summary>
    /// The environment of the program, over a temporary data folder instead of the user's.
    /// </summary>
    public class TestEnvironmentSettings : IEnvironmentSettings
    {
        /// <summary>
        /// Every path lies under dataFolder: the install path is the folder itself, and reports,
        /// cover art and preloaded previews get subfolders, so one recursive delete removes all of
        /// them.
        /// </summary>
        public TestEnvironmentSettings(string dataFolder)
        {
            ApplicationDataPath = dataFolder;
            ApplicationInstallPath = dataFolder;
            ApplicationReportPath = Path.Combine(dataFolder, "reports");
            CoverArtDirectory = Path.Combine(dataFolder, "coverart");
            PreloadDirectory = Path.Combine(dataFolder, "preload");
            TempAppUpdateFilePath = Path.Combine(dataFolder, "update.bin");
        }

        public string ApplicationDataPath { get; private set; }
        public string ApplicationInstallPath { get; private set; }
        public string ApplicationReportPath { get; private set; }
        public int AutoSyncPollIntervalSeconds { get { return 3600; } }
        public bool ConcurrentDatabaseCalls { get { return false; } }
        public string CoverArtDirectory { get; private set; }
        public int ExchangeRateStaleThesholdDays { get { return 7; } }
        /// <summary>
        /// Both lists are built anew and empty on each read, so no cleanup paths or locked settings
        /// ever apply.
        /// </summary>
        public List<string> LegacyCleanupPaths { get { return new List<string>(); } }
        public List<LockedAppSetting> LockedAppSettings { get { return new List<LockedAppSetting>(); } }
        public int MaxGetLatestDays { get { return 60; } }
        public int MinGetLatestDays { get { return 1; } }
        public int MaxSearchResults { get { return 100; } }
        public int MaxTracklistItems { get { return 1000; } }
        public int MinDiskSpaceAllowedInMB { get { return 1; } }
        public string PlatformIdentifier { get { return "Test"; } }
        public string PreloadDirectory { get; private set; }
        public string TempAppUpdateFilePath { get; private set; }
    }

    /// <summary>
    /// A player that plays nothing and records the URLs it is asked to play.
    /// </summary>
    public class RecordingMediaPlayer : MediaPlayer
    {
        /// <summary>
        /// The play state changes only through Play and Stop; UnloadMedia clears the URL but leaves
        /// the state as it was.
        /// </summary>
        private MediaPlayerPlayState _state = MediaPlayerPlayState.Stopped;
        private string _url;

        public readonly List<string> PlayedUrls = new List<string>();

        public override double GetCurrentMediaPosition() { return 0; }
        public override double GetDurationOfCurrentMedia() { return 30; }
        public override MediaPlayerPlayState GetPlayState() { return _state; }
        public override void SetMediaUrl(string url) { _url = url; }
        public override void SkipForwardBySeconds(double seconds) { }
        public override void UnloadMedia() { _url = null; }

        /// <summary>
        /// Records the URL set at the time of the call, which is null if UnloadMedia ran since the
        /// last SetMediaUrl.
        /// </summary>
        public override void Play()
        {
            PlayedUrls.Add(_url);
            _state = MediaPlayerPlayState.Playing;
        }

        public override void Stop()
        {
            _state = MediaPlayerPlayState.Stopped;
        }
    }

    public class RecordingAudioConverter : IAudioConverter
    {
        public readonly List<string> Converted = new List<string>();

        /// <summary>
        /// Records only the source path and writes no AIFF file.
        /// </summary>
        public void ConvertWavToAiff(string wavFilepath, string aiffFilepath)
        {
            Converted.Add(wavFilepath);
        }
    }

    /// <summary>
    /// ApplicationLogic started on a data folder as the window starts it, answering its
    /// questions with Yes (No to the feedback offer) and keeping the messages it shows.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public readonly string DataFolder;
        public readonly RecordingMediaPlayer Player = new RecordingMediaPlayer();
        public readonly ApplicationLogic App;
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// True only when the session picked its own temporary folder; Dispose deletes the folder
        /// only then, so a folder the caller passed in survives for a second session.
        /// </summary>
        private readonly bool _ownsFolder;

        public AppSession(string dataFolder = null, Action<DLL_Settings> settings = null)
        {
            _ownsFolder = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            App = new ApplicationLogic(delegate { }, new TestEnvironmentSettings(DataFolder), Player, new RecordingAudioConverter());
            // Every dialog is logged as 'title: message' and answered at once: No when the title
            // is Feedback, OK for an OK-only dialog, and Yes otherwise. The lock keeps concurrent
            // handler calls from corrupting the shared list.
            App.ShowMessageEvent += (title, message, type, buttons) =>
            {
                lock (Messages) { Messages.Add(title + ": " + message); }
                return title == "Feedback" ? MessageResult.No : (buttons == MessageButtons.OK ? MessageResult.OK : MessageResult.Yes);
            };
            App.ShowNotificationMessageEvent += (type, message) => { lock (Messages) { Messages.Add(type + ": " + message); } };
            // Settings are read, changed and saved before anything else runs, so values such as
            // the currency are in place for the migration, the load and the startup checks.
            if (settings != null)
            {
                var appSettings = App.GetApplicationSettings();
                settings(appSettings);
                App.SetAndSaveApplicationSettings(appSettings);
            }
            // The migration must finish before LoadTrackListData reads storage, which is why the
            // wait comes first.
            if (App.StorageMigrationRequired())
            {
                App.StartBackgroundMigrateStorage();
                WaitForJob();
            }
            App.LoadTrackListData();
            WaitForJob();
            App.StartupChecks();
        }

        /// <summary>
        /// Waits until no background job is running.
        /// </summary>
        public void WaitForJob(int timeoutSeconds = 120)
        {
            // Polls every 100 ms against a wall-clock deadline; with the default of 120 seconds, a
            // job still running after that throws a TimeoutException naming the job.
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (BackgroundJobManager.IsProcessing(false))
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("Background job [" + BackgroundJobManager.JobName + "] still running");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Waiting first keeps a running job from outliving the application it works on; when
            // the folder is deleted, only an IOException is ignored.
            WaitForJob();
            App.CloseApplication();
            if (_ownsFolder)
            {
                try { Directory.Delete(DataFolder, true); } catch (IOException) { }
            }
        }
    }
}
