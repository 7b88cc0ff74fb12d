/*
 * Central coordinator between the user interface and the data, sync, playback and account
 * managers. The constructor runs Setup, which resolves configuration, opens the SQLite store,
 * loads settings, creates the managers in dependency order and wires their events and timers. The
 * interface then subscribes to the public events and drives everything through the public methods.
 * Long work goes to BackgroundJobManager, which runs one job at a time, and most jobs end with
 * ShowJobFinished, Pause and CleanupJob. _appSettings and the foreground progress fields are
 * shared by many methods, and the timer handlers run on thread-pool threads rather than the
 * interface thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Timers;
using System.Reflection;
using System.IO;
using System.Linq;

using System.Net;
using System.Data.Common;

using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;

using Mono.Data.Sqlite;

using Core.WebDialog;
using Core.SyncLogic;
using Core.ShoppingCartLogic;
using Core.ActionTracking;
using Core.InAppMessaging;
using Core.AutoSync;
using Core.TrackDatasourceConfiguration;

using APICommon;
using APICommon.Common;
using APICommon.Devices;
using APICommon.Login;
using APICommon.ActionTracking;
using APICommon.InAppMessaging;

namespace Core
{
    /// <summary>
    /// Owns one playlist and one shortlist TrackListManager plus the managers they depend on. Many
    /// static members (limits, identity strings, relay events) are assigned by each instance, so
    /// the values from the most recently constructed instance apply to every caller.
    /// </summary>
    public class ApplicationLogic
    {
        /// <summary>
        /// Delegate types for the public events below. Each Raise or Fire helper checks for a null
        /// subscriber list before invoking, so raising an event that nobody has subscribed to does
        /// nothing.
        /// </summary>
        public delegate void LoadEventHandler(ApplicationLogic l, String message);
        public delegate void TrackListClearedEventHandler(ApplicationLogic l, TrackListType type);
        public delegate void CleanupProgressEventHandler(int progress, JobActionResult actionResult);
        public delegate void JobFrameUpdateEventHandler(String message, int progress, JobActionResult actionResult, bool showCancelButton);
        /// <summary>
        /// The only delegate that returns a result: the subscriber shows a dialog and returns the
        /// button pressed. RaiseShowMessageEvent returns MessageResult.Cancel when nothing is
        /// subscribed, so every prompt in this class then behaves as if the user cancelled.
        /// </summary>
        public delegate MessageResult ShowMessageEventHandler(String title, String message, MessageType messageType, MessageButtons messageButtons);
        public delegate void ShowNotificationMessageEventHandler(NotificationMessage messageType, String message);
        public delegate void DownloadCompleteEventHandler();
        public delegate void DownloadProgressEventHandler(int progress);
        public delegate void PlayNextTrackEventHandler();
        public delegate void TracksAddedToPlaylistEventHandler(List<DLL_Track> tracksAdded);
        public delegate void TrackUpdateProgressEventHandler(int progress, JobActionResult jobActionResult);
        public delegate void PlaylistChangedEventHandler();
        public delegate void TrackRemovedFromPlaylistEventHandler(DLL_Track track);
        public delegate void TracksRemovedFromPlaylistEventHandler(List<DLL_Track> tracks);
        public delegate void TrackRemovedFromShortlistEventHandler(DLL_Track track);
        public delegate void TrackLikedEventHandler(DLL_Track track);
        public delegate void TrackUpdatedEventHandler(DLL_Track track, TrackListType list);
        /// <summary>
        /// BackgroundPreloadTracks passes null for tracks on its opening report. On every later
        /// report it passes a list holding the single PreloadTrack just processed.
        /// </summary>
        public delegate void PreloadProgressEventHandler(int progress, String text, JobActionResult jobActionResult, List<PreloadTrack> tracks);
        public delegate void PreloadFinishedEventHandler();
        public delegate void SendAppReportFinishedEventHandler(SendCrashReportResult result);
        public delegate void RecheckPricesProgressEventHandler(int progress, JobActionResult jobActionResult);
        public delegate void SearchTracksProgressEventHandler(int progress, int newTrackCount);
        public delegate void NotifyUserOfUpdateEventHandler();
        public delegate void ApplicationExitEventHandler();
        public delegate void AccountConnectionStateChangedEventHandler();
        public delegate void PreloadsChangedEventHandler();
        public delegate void AutoSyncLocalQueueChangedEventHandler(int count);
        public delegate void FixActionEventHandler(FixActionCode code, string message);

        /// <summary>
        /// Logger named after this class. SetDebugging switches its level between DEBUG and WARN at
        /// run time by editing every logger in every repository.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only when a profile update reply deserialises to a non-null object in
        /// UpdateApplicationProfileAndFetchServerData. It stays null until the first such success
        /// and keeps the last good value after later failures.
        /// </summary>
        public TrackhunterAPI.ApplicationProfile RemoteAppProfile { get; private set; }

        /// <summary>
        /// Filled with three search-link templates near the end of Setup. GetCustomFindItOnLinks
        /// hands out an array copy, so callers cannot add or remove entries in this list.
        /// </summary>
        private readonly List<CustomFindItOnLink> _customFindItOnLinks = new List<CustomFindItOnLink>();

        private ConfigurationHelper _configHelper;
        private TrackHistoryManager _trackHistoryManager;
        private DatasourceManager _datasourceManager;
        private UpdateManager _updateManager;
        private FilterManager _filterManager;
        /// <summary>
        /// Two instances of the same manager type. The playlist instance receives the
        /// TrackHistoryManager, and the shortlist instance receives null in that constructor slot.
        /// </summary>
        private TrackListManager _playlistManager;
        private TrackListManager _shortlistManager;
        /// <summary>
        /// The settings object that most methods read and change. MigrateStorage,
        /// SetAndSaveApplicationSettings and ReloadApplicationSettings replace it wholesale. Many
        /// setters below change it in memory only, and nothing reaches the database until
        /// SaveApplicationSettings or CleanupApplication writes it.
        /// </summary>
        private DLL_Settings _appSettings;
        private DataAccessManager _dataAccessManager;
        private StorageMigrator _storageMigrator;
        private FacebookManager _facebookManager;
        private IAudioConverter _audioConverter;
        private MediaPlayer _boundMediaPlayer;
        /// <summary>
        /// Keeps the buffering warning in MediaPlayerPlayStateChangeHandler to a single showing.
        /// The PlayNext methods set it back to false when the newly playing track is preloaded and
        /// the streaming-warning setting is on.
        /// </summary>
        private Boolean _bufferingMessageShown;
        /// <summary>
        /// Which list the player is serving. GetPlayingTrack, the replay timer and the buffering
        /// handlers branch on it, and only SetActiveTrackList changes it.
        /// </summary>
        private TrackListType _activeTracklist = TrackListType.Playlist;
        /// <summary>
        /// Mirrors _fastListenTimer.Enabled as set by EnableFastListen. StopFastListenTimer and
        /// ResetFastListenTimer do nothing while it is false, so player events cannot restart a
        /// disabled fast-listen timer.
        /// </summary>
        private Boolean _fastListenModeEnabled;
        /// <summary>
        /// Set by InstallUpdate. While true, CloseApplication skips every confirmation prompt, and
        /// CleanupApplication skips housekeeping and installs the downloaded update as its last
        /// step.
        /// </summary>
        private Boolean _installUpdateOnExit;
        /// <summary>
        /// Running percentage shared by storage migration, MarkAllPlaylistListened and track-list
        /// loading. The starting code sets the step to 100 divided by the item total, and each
        /// progress handler adds the step times the number of items just processed. For example,
        /// 400 tracks give a step of 0.25, so a batch of 40 adds 10 points.
        /// </summary>
        private double _foregroundJobProgress = 0;
        private double _foregroundJobProgressBarStep = 0;
        /// <summary>
        /// All means the lists hold every track; any other value means a filtered view is loaded.
        /// While a view is loaded, the get-latest family of methods refuses to run, and
        /// CleanupPreloads and CleanupCoverArt return early, because files belonging to hidden
        /// tracks would look unreferenced.
        /// </summary>
        private MusicFileTypes _musicFileTypeInView = MusicFileTypes.All;
        /// <summary>
        /// Set when playback fails, when a playlist track starts buffering, or by the error
        /// handler, and cleared when buffering finishes. The next PlayNext call reads it so the
        /// track that failed is not marked listened, then clears it.
        /// </summary>
        private Boolean _trackFailedToPlay;
        private Boolean _debugModeEnabled;
        /// <summary>
        /// True only while SkipCurrentTrack is inside SkipPlayingTrack. Player callbacks can read
        /// it through IsSkippingCurrentTrack to tell a skip-driven position change from any other.
        /// </summary>
        private Boolean _skippingCurrentTrack;

        /// <summary>
        /// Platform-specific paths, limits and switches supplied to the constructor.
        /// EnvironmentSettings exposes this same object.
        /// </summary>
        private IEnvironmentSettings _envSettings;

        /// <summary>
        /// Static, so DetailedVersionInformation can be read without an instance. It is rebuilt at
        /// the end of Setup and after each successful Facebook login, because it embeds the profile
        /// id.
        /// </summary>
        private static String _detailedVersionInformation = "Version information not yet collected";

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the five handlers wired
        /// in Setup run off the interface thread. They reach the interface only through this
        /// class's events.
        /// </summary>
        private System.Timers.Timer _fastListenTimer;
        private System.Timers.Timer _playNextTrackTimer;
        private System.Timers.Timer _replayCurrentTrackTimer;
        private System.Timers.Timer _autoSyncTimer;
        private System.Timers.Timer _housekeepingTimer;

        /// <summary>
        /// Built once in Setup from the environment's platform string and the OS version, truncated
        /// to 50 characters. It is embedded in the user agent, the referer and every profile update
        /// request.
        /// </summary>
        private static String _platformIdentifier = "Platform information not yet collected";

        public IEnvironmentSettings EnvironmentSettings
        {
            get
            {
                return _envSettings;
            }
        }

        /// <summary>
        /// Both strings are assigned once in Setup after settings load. They carry the instance id
        /// present at that moment.
        /// </summary>
        public static String UserAgentString { get; private set; }
        public static String RefererString { get; private set; }

        /// <summary>
        /// Static copy of _appSettings.ApplicationInstanceId. Setup sets it, and
        /// UpdateApplicationProfileAndFetchServerData refreshes it whenever it has to generate a
        /// new id.
        /// </summary>
        public static String ApplicationInstanceId { get; private set; }

        /// <summary>
        /// Instance events the interface subscribes to after construction. The exception is
        /// AppLoadEvent, which the constructor subscribes for the caller so that Setup can report
        /// its progress.
        /// </summary>
        public event LoadEventHandler AppLoadEvent;
        public event TrackListClearedEventHandler TrackListClearedEvent;
        public event CleanupProgressEventHandler CleanupProgressEvent;
        public event JobFrameUpdateEventHandler JobFrameUpdateEvent;
        public event ShowMessageEventHandler ShowMessageEvent;
        public event ShowNotificationMessageEventHandler ShowNotificationMessageEvent;
        public event DownloadCompleteEventHandler DownloadCompleteEvent;
        public event DownloadProgressEventHandler DownloadProgressEvent;
        public event PlayNextTrackEventHandler PlayNextTrackEvent;
        public event TracksAddedToPlaylistEventHandler TracksAddedToPlaylistEvent;
        public event TrackUpdateProgressEventHandler TrackUpdateProgressEvent;
        public event PlaylistChangedEventHandler PlaylistChangedEvent;
        public event TrackRemovedFromPlaylistEventHandler TrackRemovedFromPlaylistEvent;
        public event TracksRemovedFromPlaylistEventHandler TracksRemovedFromPlaylistEvent;
        public event TrackRemovedFromShortlistEventHandler TrackRemovedFromShortlistEvent;
        public event TrackLikedEventHandler TrackLikedEvent;
        public event TrackUpdatedEventHandler TrackUpdatedEvent;
        public event PreloadProgressEventHandler PreloadProgressEvent;
        public event PreloadFinishedEventHandler PreloadFinishedEvent;
        public event SendAppReportFinishedEventHandler SendAppReportFinishedEvent;
        public event RecheckPricesProgressEventHandler RecheckPricesProgressEvent;
        public event NotifyUserOfUpdateEventHandler NotifyUserOfUpdateEvent;
        public event ApplicationExitEventHandler ApplicationExitEvent;
        public event SearchTracksProgressEventHandler SearchTracksProgressEvent;

        /// <summary>
        /// Static, so helpers that hold no instance can update the job label through
        /// RaiseUpdateJobLabelEvent.
        /// </summary>
        public static event UpdateJobLabelEventHandler UpdateJobLabelEvent;
        public delegate void UpdateJobLabelEventHandler(String message);

        /// <summary>
        /// Static relays for AutoSyncManager's own static events. Setup subscribes the private
        /// static handlers that forward to these.
        /// </summary>
        public static event AutoSyncManager.AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncManager.AutoSyncPollFinishedEventHandler AutoSyncPollFinished;

        /// <summary>
        /// Interface refresh requests. RedrawPlaylistUIEvent is raised after
        /// MarkAllPlaylistListened, because every row's listened state may have changed.
        /// </summary>
        public event UpdatePlaylistUIEventHandler UpdatePlaylistUIEvent;
        public delegate void UpdatePlaylistUIEventHandler();
        public event UpdateShortlistUIEventHandler UpdateShortlistUIEvent;
        public delegate void UpdateShortlistUIEventHandler();
        public event RedrawPlaylistUIEventHandler RedrawPlaylistUIEvent;
        public delegate void RedrawPlaylistUIEventHandler();

        /// <summary>
        /// Carries every web-dialog request. These come from the Facebook manager and from the
        /// newsletter, feedback, connect and disconnect methods in this class.
        /// </summary>
        public event FacebookManager.OpenWebDialogEventHandler OpenWebDialogEvent;
        public event AccountConnectionStateChangedEventHandler AccountConnectionStateChanged;
        public event PreloadsChangedEventHandler PreloadsChangedEvent;

        /// <summary>
        /// Static relay of the auto-sync local queue length, forwarded by
        /// HandleAutoSyncLocalQueueChanged.
        /// </summary>
        public static event AutoSyncLocalQueueChangedEventHandler AutoSyncLocalQueueChanged;

        public event FixActionEventHandler FixActionEvent;

        /// <summary>
        /// Display strings shared with the interface. FormatNotAvailableLabel is also the fallback
        /// that GetCheapestPriceForTrackAsString returns.
        /// </summary>
        public const string DirectFromArtistLabel = "Direct from artist";
        public const string EmptyGenreLabel = "Unspecified";
        public const string FormatNotAvailableLabel = "Not in this format";
        public const string ZeroPriceLabel = "Free";

        private const bool AutoSyncRemoveFromPlaylistBy = true;

        /// <summary>
        /// Text the interface can show for sources that cannot fetch new tracks by genre.
        /// </summary>
        public const string GetLatestNotSupportedLabel = "This source doesn't support getting new tracks by genre at this time although new track information can still be obtained with the \"Use When Searching\" or \"Use When Rechecking Prices\" options";

        /// <summary>
        /// Converted to milliseconds for _housekeepingTimer: 300 * 1000 = 300000 ms between passes.
        /// </summary>
        private const int HousekeepingPollIntervalSeconds = 300; // 5 minutes
        /// <summary>
        /// Static limits copied from IEnvironmentSettings in the constructor. MaxTracklistItems
        /// caps the playlist in every fetch loop and sets the free capacity passed to auto sync.
        /// MaxSearchResults caps new tracks per search. MinDiskSpaceAllowedInMB stops preloading.
        /// ExchangeRateStaleThesholdDays drives the StartupChecks warning.
        /// </summary>
        public static int MaxSearchResults;
        public static int MaxTracklistItems;
        public static int MinDiskSpaceAllowedInMB;
        public static int ExchangeRateStaleThesholdDays;
        public static int MaxGetLatestDays;
        public static int MinGetLatestDays;
        public const string SkipAccountCreationMessage =
            "You can connect to Facebook using the Account menu at the top when you'd like to try out the account based features, they're all free.\n\n" +
            "Or click Cancel to do it now.";

        /// <summary>
        /// Sentinel source path. MediaPlayerErrorHandler compares the failing source against it to
        /// choose the empty-preview message over the generic failure message.
        /// </summary>
        public const string EmptyMediaURL = @"\\empty media url.mp3";

        /// <summary>
        /// Fixed addresses that the support, privacy policy, terms and EULA getters return
        /// unchanged.
        /// </summary>
        private const string SupportPageURL = "http://www.vendor-site.example/Support";
        private const string PrivacyPolicyPageURL = "http://www.vendor-site.example/assets/legal/privacy.txt";
        private const string TermsAndConditionsPageURL = "http://www.vendor-site.example/assets/legal/terms.txt";
        private const string EULAPageURL = "http://www.vendor-site.example/assets/legal/eula.txt";

        public static String DetailedVersionInformation { get { return _detailedVersionInformation; } }

        public static String PlatformIdentifier { get { return _platformIdentifier; } }

        /// <summary>
        /// Reads the static flag on DataAccessManager, so it works before any instance exists.
        /// Housekeeping, StartupChecks and CleanupApplication check the same flag before touching
        /// the database.
        /// </summary>
        public static Boolean DataAccessIsInitialised { get { return DataAccessManager.IsInitialised; } }

        /// <summary>
        /// The static limits are copied and the load handler is subscribed before Setup runs. This
        /// way, code executed during Setup sees the configured limits, and the caller receives
        /// every progress message Setup emits through FireAppLoadEvent.
        /// </summary>
        public ApplicationLogic(LoadEventHandler loadEventHandler, IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter, bool debugMode = false)
        {
            // bind constants to app settings
            MaxSearchResults = environmentSettings.MaxSearchResults;
            MaxTracklistItems = environmentSettings.MaxTracklistItems;
            MinDiskSpaceAllowedInMB = environmentSettings.MinDiskSpaceAllowedInMB;
            ExchangeRateStaleThesholdDays = environmentSettings.ExchangeRateStaleThesholdDays;
            MaxGetLatestDays = environmentSettings.MaxGetLatestDays;
            MinGetLatestDays = environmentSettings.MinGetLatestDays;

            AppLoadEvent += loadEventHandler;
            Setup(environmentSettings, mediaPlayer, audioConverter, debugMode);
        }

        /// <summary>
        /// Runs start-up in a fixed order. Configuration paths come first, because the log and
        /// database paths are built from ConfigurationHelper.sConfigurationPath. Then come logging,
        /// settings from the database, the proxy before any network call, geo location, currency
        /// and exchange rates, the managers, event and timer wiring, tidy-up, a profile update and
        /// preload validation. Moving a step ahead of something it reads, such as creating managers
        /// before _appSettings exists, leaves that step working with nulls.
        /// </summary>
        private void Setup(IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter, Boolean debugMode)
        {
            // store env settings
            FireAppLoadEvent("Loading configuration..");
            // The static paths are registered on ConfigurationHelper before the helper instance is
            // created further down.
            ConfigurationHelper.SetConfigurationPath(environmentSettings.ApplicationDataPath);
            ConfigurationHelper.SetApplicationInstallPath(environmentSettings.ApplicationInstallPath);
            ConfigurationHelper.SetApplicationReportLocation(environmentSettings.ApplicationReportPath);

            // _envSettings must be stored before BuildPlatformIdentifier, which reads its
            // PlatformIdentifier.
            _envSettings = environmentSettings;
            _platformIdentifier = BuildPlatformIdentifier();

            // These static helpers receive this instance early in Setup, before the managers and
            // jobs that call them are created.
            StatsHelper.SetAppLogic(this);
            BackgroundJobManager.SetAppLogic(this);
            SyncHelper.SetAppLogic(this, environmentSettings);

            ShoppingCartHelper.SetAppLogic(this);

            // Configure logging
            if (environmentSettings.ApplicationInstallPath != null)
            {
                // Logging is configured only when the install path is known. The LoggingPath
                // property is set before ConfigureAndWatch so the XML configuration can place log
                // files under the data folder. ConfigureAndWatch reapplies the file whenever it
                // changes on disk.
                var loggingConfigFile = Path.Combine(environmentSettings.ApplicationInstallPath, "core.logging.xml");
                GlobalContext.Properties["LoggingPath"] = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs");
                XmlConfigurator.ConfigureAndWatch(new FileInfo(loggingConfigFile));
            }
            // end logging

            LogWriter.Info("Starting Trackhunter");
            // The logged version is the assembly version from GetCodeVersion.
            LogWriter.Info(String.Format("Version [{0}]", GetCodeVersion()));

            // Runs after logging is configured, so the configuration file's thresholds do not
            // overwrite the DEBUG level set here.
            if (debugMode)
            {
                SetDebugging(true);
            }

            // cleanup any leftover patch file from last update as leaving the file breaks replication
            if (File.Exists(_envSettings.TempAppUpdateFilePath))
            {
                // A failed delete is only logged, and start-up continues with the file still in
                // place.
                LogWriter.Debug("Deleting patch file");

                try
                {
                    File.Delete(_envSettings.TempAppUpdateFilePath);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed to remove old patch file [" + _envSettings.TempAppUpdateFilePath + "]", false));
                }
            }

            // The player reference is kept for the buffering-event wiring below; the same player
            // is also passed to both track-list managers.
            _boundMediaPlayer = mediaPlayer;
            _audioConverter = audioConverter;

            // Must come before geo-location resolution, currency resolution and
            // RefreshExchangeRates, which all go through CurrencyManager.
            CurrencyManager.Setup();

            LogWriter.Debug("Setting up configuration helper");
            _configHelper = new ConfigurationHelper();

            LogWriter.Debug("Setting up data access manager");
            // The SQLite database file lives in the configuration folder. Every manager created
            // later shares this one DataAccessManager.
            _dataAccessManager = new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath, "trackhunter.s3db"));

            LogWriter.Debug("Setting up facebook manager");
            _facebookManager = new FacebookManager(_dataAccessManager, _envSettings.ApplicationDataPath);

            LogWriter.Debug("Setting locked application settings");
            // Locked settings are registered before settings load. Later reads go through
            // LockedAppSettingManager.GetAppSetting, which is given the user's value as a
            // fallback.
            LockedAppSettingManager.SetLockedSettings(environmentSettings.LockedAppSettings);

            LogWriter.Debug("Loading application settings");

            // Three failure paths all continue with default DLL_Settings, so start-up never stops
            // here. A corrupt database is replaced by a new one first. Any other SQLite error
            // keeps the existing database. Any other exception is only logged.
            try
            {
                // This is the first real read from the database, which is why corruption is
                // detected at this point.
                _appSettings = _dataAccessManager.LoadApplicationSettings();
            }
            catch (SqliteException exception)
            {
                if (exception.ErrorCode.Equals(SQLiteErrorCode.Corrupt))
                {
                    // reset database
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "SQLite Database is corrupt, resetting database", false));
                    // The old file's settings are lost after the reset. DatabaseWasReset and
                    // DatabaseResetPath expose the reset to the interface.
                    _dataAccessManager.ResetToNewDatabase();
                    _appSettings = new DLL_Settings();
                }
                else
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Problem with SQLite database, failed loading application settings", false));
                    _appSettings = new DLL_Settings();
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading application settings", false));
                _appSettings = new DLL_Settings();
            }

            LogWriter.Debug("Validating application settings");

            // Validation runs on loaded and default settings alike.
            _appSettings.ValidateSettings();

            // do this as soon as feasible so other methods don't break if trying to save an action
            ActionManager.SetDataAccessManager(_dataAccessManager);

            // The in-app message manager receives this instance so it can raise events, and the
            // data access manager so it can store message state.
            InAppMessageManager.SetupManager(this, _dataAccessManager);

            // Auto sync and the datasource configuration factory are initialised before the
            // DatasourceManager below, whose datasource list comes from
            // TrackDatasourceConfigFactory.
            AutoSyncManager.Initialise(this, _appSettings, environmentSettings);
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);

            // The proxy is applied before the first network call of start-up, the geo-location
            // lookup.
            SetupProxy();

            FireAppLoadEvent("Setting geo location and currency..");

            // check if auto geo location has been changed and record it if so
            if (_appSettings.GeoLocationCountryCode == null)
            {
                // Geo location is resolved only when none is stored. The lookup blocks, and its
                // result is saved immediately.
                LogWriter.Debug("No Geo Location set, trying to resolve current location");
                var geoLocation = CurrencyManager.ResolveGeoLocation(); // blocking call
                LogWriter.Info("Geo Location Resolved to [" + geoLocation + "]");
                _appSettings.GeoLocationCountryCode = geoLocation;
                // Saving straight away means later starts skip this lookup, because
                // GeoLocationCountryCode is no longer null.
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Geo Location [" + (_appSettings.GeoLocationCountryCode) + "]");
            }

            // Currency is derived from the country only when no currency is stored and a country
            // is known. If geo resolution produced null, the currency stays unset and the else
            // branch logs it as empty.
            if (_appSettings.CurrencyCode == null && _appSettings.GeoLocationCountryCode != null)
            {
                LogWriter.Debug("No currency set, setting currency based on geo location");
                var currency = CurrencyManager.ResolveGeoLocationToCurrency(_appSettings.GeoLocationCountryCode);
                LogWriter.Info("Currency Code Resolved to [" + currency + "]");
                _appSettings.CurrencyCode = currency;
                // Saved immediately, so later starts take the else branch.
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Currency Code [" + (_appSettings.CurrencyCode) + "]");
            }

            FireAppLoadEvent("Refreshing exchange rates..");
            // Rates for the chosen currency are refreshed on every start. StartupChecks later
            // warns if the stored refresh date is still too old.
            RefreshExchangeRates();
            LogWriter.Debug("Refreshed exchange rates");

            // Built after settings load, because both strings embed the application instance id.
            UserAgentString = MakeUserAgentString();
            RefererString = MakeRefererString();
            // If the stored id is not valid, UpdateApplicationProfileAndFetchServerData replaces
            // it further down and updates this static copy too.
            ApplicationInstanceId = _appSettings.ApplicationInstanceId;

            // The datasource list depends on the settings and the core version. The
            // TrackHistoryManager is created next because the playlist manager takes it.
            _datasourceManager = new DatasourceManager(TrackDatasourceConfigFactory.CreateDatasourceList(_appSettings, GetCodeVersion()), _dataAccessManager, _appSettings);
            _trackHistoryManager = new TrackHistoryManager(_configHelper, _dataAccessManager);

            _playlistManager = new TrackListManager(_configHelper, mediaPlayer, _trackHistoryManager, _configHelper.GetPlaylistStoragePath(), TrackListType.Playlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            // The shortlist manager gets null where the playlist manager gets the track history
            // manager.
            _shortlistManager = new TrackListManager(_configHelper, mediaPlayer, null, _configHelper.GetShortlistStoragePath(), TrackListType.Shortlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            _filterManager = new FilterManager(_dataAccessManager);
            _updateManager = new UpdateManager(_configHelper, _envSettings);
            // The migrator receives every manager whose data MigrateStorage may rewrite.
            _storageMigrator = new StorageMigrator(_configHelper, _dataAccessManager, _trackHistoryManager, _playlistManager, _shortlistManager, _datasourceManager);

            LogWriter.Debug("Manager objects setup");

            // Reads _datasourceManager, so it cannot move above the manager creation.
            SetupGeoLocation();

            // Data-access load events drive TracksLoadedToTrackList, which fills the in-memory
            // lists and reports progress while BackgroundLoadTrackListData runs.
            _dataAccessManager.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
            _storageMigrator.MigrationProgressEvent += MigrateStorageProgressUpdate;

            // Buffering events on the shared player lock the playlist listen flag and pause fast
            // listen until buffering ends.
            _boundMediaPlayer.BufferingStartedEvent += MediaPlayerBufferingStartedHandler;
            _boundMediaPlayer.BufferingFinishedEvent += MediaPlayerBufferingFinishedHandler;

            // The static AutoSyncManager events are forwarded through these handlers. Because the
            // subscription is on static events, each constructed instance adds another copy of the
            // forwarding.
            AutoSyncManager.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            AutoSyncManager.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            AutoSyncManager.AutoSyncPollError += HandleAutoSyncPollErrorEvent;
            AutoSyncManager.LocalQueueChanged += HandleAutoSyncLocalQueueChanged;

            // Dialog requests from the Facebook manager, playlist notifications, FixManager
            // actions and device-list results from other components are all relayed through this
            // class's own events.
            _facebookManager.OpenWebDialogEvent += RaiseOpenWebDialogEvent;

            _playlistManager.NotificationMessageEvent += RaiseShowNotificationMessageEvent;

            FixManager.FixActionEvent += RaiseFixActionEvent;

            ApiUtils.GetAccountDevicesEndedEvent += HandleGetAccountDevicesEndedEvent;

            LogWriter.Debug("Event bindings setup");

            // The interval is iFastPreviewSeconds converted to milliseconds, so 8 seconds gives
            // 8000 ms. The timer stays disabled until EnableFastListen. Later changes to
            // iFastPreviewSeconds do not change this interval; UpdateFastListenInterval does.
            _fastListenTimer = new System.Timers.Timer(1000 * _appSettings.iFastPreviewSeconds);
            _fastListenTimer.Elapsed += FastListenTimerTick;
            _fastListenTimer.Enabled = false;

            // The play-next timer keeps the default repeating behaviour. Once enabled, it raises
            // PlayNextTrackEvent every 100 ms until EnablePlayNextTrackTimer(false) is called.
            _playNextTrackTimer = new System.Timers.Timer(100);
            _playNextTrackTimer.Elapsed += PlayNextTrackTimerTick;
            _playNextTrackTimer.Enabled = false;

            // The replay timer disables itself in its handler, so each enabling gives a single
            // replay 100 ms later.
            _replayCurrentTrackTimer = new System.Timers.Timer(100);
            _replayCurrentTrackTimer.Elapsed += ReplayCurrentTrackTimerTick;
            _replayCurrentTrackTimer.Enabled = false;

            // The poll interval is AutoSyncPollIntervalSeconds in milliseconds. The timer starts
            // only when SetAutoSyncTimer is called with true.
            _autoSyncTimer = new System.Timers.Timer(1000 * environmentSettings.AutoSyncPollIntervalSeconds);
            _autoSyncTimer.Elapsed += AutoSyncTimerElapsed;
            _autoSyncTimer.Enabled = false;

            // Housekeeping starts enabled and fires every five minutes for the life of the
            // instance.
            _housekeepingTimer = new System.Timers.Timer(HousekeepingPollIntervalSeconds * 1000);
            _housekeepingTimer.Elapsed += HousekeepingTimerElapsed;
            _housekeepingTimer.Enabled = true;

            // Computes the skip count for whatever the playlist manager holds now, counted from
            // its cursor.
            RecalculatePlaylistSkipBuffer();

            LogWriter.Debug("Timers and buffer setup");

            // The third argument is a search template holding artist and title placeholder tokens.
            _customFindItOnLinks.Add(new CustomFindItOnLink("SoundCloud", "http://soundcloud.com/search?q=", "__ARTIST__ __TITLE__"));
            _customFindItOnLinks.Add(new CustomFindItOnLink("YouTube", "http://www.youtube.com/results?filters=video&lclk=video&search_query=", "__ARTIST__ __TITLE__"));
            _customFindItOnLinks.Add(new CustomFindItOnLink("Google", "https://www.google.co.uk/#q=", "__ARTIST__ __TITLE__"));

            // tidy up
            ActionManager.CleanDeadActions();
            // Stale recorded actions and leftover auto-sync state are cleared before the first
            // profile update sends the queued actions.
            AutoSyncManager.Cleanup();

            FireAppLoadEvent("Checking sources..");
            // Context 0 marks the start-up call. Housekeeping passes 1, and the housekeeping timer
            // passes 2.
            UpdateApplicationProfileAndFetchServerData(0);

            // associate incase of a reload (uninstall/install) of trackhunter for a facebook user
            if (String.IsNullOrEmpty(_appSettings.ChatUserId) && ChatManager.DoesUserExist(ApplicationInstanceId))
            {
                // This runs only when no chat id is stored but the chat service already knows this
                // instance id. The id is restored from ChatManager in memory and is not saved
                // here.
                _appSettings.ChatUserId = ChatManager.GetSafeUserId(ApplicationInstanceId);
            }

            // The auto-sync timer runs only when the stored setting says auto sync is active.
            SetAutoSyncTimer(IsAutoSyncActive());

            // Needs both the datasource manager and the profile id, so it comes after both are
            // available.
            CollectAndExposeDetailedVersionInformation();

            ActionManager.SaveCustomEventAction(CustomEvent.ApplicationStartup);

            // Both lists check their preloaded previews at the end of start-up.
            ValidatePreloads();

            LogWriter.Info("Setup complete");
        }

        public event GetAccountDevicesEndedEventHandler GetAccountDevicesEndedEvent;
        /// <summary>
        /// The list arrives already sorted by the relay below, newest LastUsed first.
        /// </summary>
        public delegate void GetAccountDevicesEndedEventHandler(int responseCode, List<ProfileDevicesDataModel> devices);

        /// <summary>
        /// Sorts the received list in place by comparing c2 to c1, which gives descending LastUsed.
        /// The sort happens only when a subscriber exists.
        /// </summary>
        private void HandleGetAccountDevicesEndedEvent(int code, List<ProfileDevicesDataModel> devices)
        {
            if (GetAccountDevicesEndedEvent != null)
            {
                devices.Sort((ProfileDevicesDataModel c1, ProfileDevicesDataModel c2) => c2.LastUsed.CompareTo(c1.LastUsed));
                GetAccountDevicesEndedEvent(code, devices);
            }
        }

        /// <summary>
        /// Passes false so that a Facebook connection does not trigger an API login. The device
        /// list is not returned here; it arrives through HandleGetAccountDevicesEndedEvent.
        /// </summary>
        public void GetAccountDevices()
        {
            if (IsConnectedToFacebook(false))
            {
                // The request carries the stored profile id and this instance id.
                ApiUtils.GetAccountDevicesData(_appSettings.ProfileId, _appSettings.ApplicationInstanceId);
            }
        }

        /// <summary>
        /// Short-circuits: when not connected, the API is never called and false is returned. The
        /// default argument lets IsConnectedToFacebook log into the API first if needed.
        /// </summary>
        public Boolean RemoveDeviceFromAccount(string appInstanceId)
        {
            return IsConnectedToFacebook() && ApiUtils.RemoveDeviceFromAccount(_appSettings.ProfileId, appInstanceId);
        }

        /// <summary>
        /// Returns true only when a job was started; an empty code or a busy job manager returns
        /// false. The work runs in FixManager on the job, and its outcome reaches the interface
        /// through FixActionEvent.
        /// </summary>
        public Boolean ApplyFix(String code)
        {
            if (!String.IsNullOrEmpty(code))
            {
                if (!BackgroundJobManager.IsProcessing(true))
                {
                    BackgroundJobManager.StartJob(
                        delegate { FixManager.PerformApplyFix(code, this); }
                        , "PerformApplyFix", "Applying fix..", true);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return false;
        }

        private void RaiseFixActionEvent(FixActionCode code, string message)
        {
            if (FixActionEvent != null)
            {
                FixActionEvent(code, message);
            }
        }

        /// <summary>
        /// The busy check comes first, so no action is recorded when the search cannot start.
        /// isTrueSearch is false here, so completion records get-finished or get-cancelled actions
        /// rather than search ones.
        /// </summary>
        public void GetMoreByArtist(String artist)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ActionManager.SaveGetMoreByArtistAction();
                // The artist is the only criterion, so BackgroundTrackSearch keeps only results
                // whose artist contains it, ignoring case.
                DoSearchForTracks(new SearchCriteria(artist, null, false), false);
            }
        }

        public void GetMoreByPublishingLabel(String publishingLabel)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ActionManager.SaveGetMoreByLabelAction();
                // The label is the only criterion, so results are kept only if their publishing
                // label contains it.
                DoSearchForTracks(new SearchCriteria(null, null, publishingLabel, false), false);
            }
        }

        /// <summary>
        /// Records one housekeeping action, idle or listened, then sends a profile update with
        /// context 1. Outside shutdown, the cleanups run with an initial amount of -1, which turns
        /// progress reporting off. At shutdown they drive the cleanup bar: preloads spread 70
        /// points starting from 20, reaching 90, and cover art spreads 10 points from 90, reaching
        /// 100.
        /// </summary>
        public void Housekeeping(Boolean calledFromShutdown = false)
        {
            if (DataAccessManager.IsInitialised)
            {
                // The static listen counter resets once it has been reported, so each pass reports
                // only listens since the previous pass.
                if (_playlistTracksListenedThisSession > 0)
                {
                    ActionManager.SaveCustomEventAction(CustomEvent.HousekeepingPlaylistListened);
                    _playlistTracksListenedThisSession = 0;
                }
                else
                {
                    ActionManager.SaveCustomEventAction(CustomEvent.HousekeepingIdle);
                }

                // Queued actions, including the one just recorded, are sent with this update.
                UpdateApplicationProfileAndFetchServerData(1);

                if (!calledFromShutdown)
                {
                    CleanupPreloads(0, -1);
                    CleanupCoverArt(0, -1);
                }
                else
                {
                    CleanupPreloads(70, 20);
                    CleanupCoverArt(10, 90);
                }

                // Runs on every housekeeping pass, including the one at shutdown.
                CleanupLegacyPaths();
            }
        }

        /// <summary>
        /// Deletes only the files directly inside each listed directory; subdirectories and the
        /// directory itself stay. A failure on one path is logged and the loop continues with the
        /// next path.
        /// </summary>
        private void CleanupLegacyPaths()
        {
            if (_envSettings.LegacyCleanupPaths != null && _envSettings.LegacyCleanupPaths.Count > 0)
            {
                // cleanup legacy things here that we didn't previously retain a named reference to eg desktop shortcut on windows
                // inspect install location for artifact
                foreach (var path in _envSettings.LegacyCleanupPaths)
                {
                    if (!String.IsNullOrEmpty(path))
                    {
                        try
                        {
                            var directory = new DirectoryInfo(path);

                            if (directory.Exists)
                            {
                                // EnumerateFiles lists only the top level of the directory.
                                foreach (var file in directory.EnumerateFiles())
                                {
                                    if (file.Exists)
                                    {
                                        file.Delete();
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, String.Format("Failed cleaning up legacy path {0}", path), false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts only tracks with exactly one source; tracks with none or several are left out.
        /// SortedDictionary enumerates keys alphabetically and OrderByDescending is stable, so tied
        /// counts keep alphabetical order before Take(10) cuts the list.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistSourcesCounts()
        {
            var counts = new SortedDictionary<string, int>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.Sources.Count == 1)
                {
                    if (!counts.ContainsKey(track.Sources[0].Source))
                    {
                        counts.Add(track.Sources[0].Source, 0);
                    }

                    counts[track.Sources[0].Source]++;
                }
            }

            return counts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// The buckets overlap, because each release-date test runs independently. A track released
        /// 40 days ago counts under a week, 2 weeks and a month at once. The keys must match the
        /// cases in RemoveTracksFromPlaylistByAge, which applies the same tests.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistDateCounts()
        {
            Dictionary<string, int> dateCounts = new Dictionary<string, int>() {
                { "in the future" , 0 },
                { "older than a week", 0 },
                { "older than 2 weeks", 0 },
                { "older than a month", 0 },
                { "older than 3 months", 0 },
                { "older than 6 months", 0 } 
            };

            foreach (var track in _playlistManager.GetTrackList())
            {
                // Future release dates are counted here and pass none of the "older" tests.
                if (track.ReleaseDate > DateTime.Today)
                {
                    dateCounts["in the future"]++;
                }

                if (track.ReleaseDate < DateTime.Today.AddDays(-7))
                {
                    dateCounts["older than a week"]++;
                }

                if (track.ReleaseDate < DateTime.Today.AddDays(-14))
                {
                    dateCounts["older than 2 weeks"]++;
                }

                if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                {
                    dateCounts["older than a month"]++;
                }

                if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                {
                    dateCounts["older than 3 months"]++;
                }

                if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                {
                    dateCounts["older than 6 months"]++;
                }
            }

            return dateCounts.ToList();
        }

        /// <summary>
        /// These bands do not overlap, and a Bpm of zero or less falls in none of them. The keys
        /// must match the cases in RemoveTracksFromPlaylistByBpm.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistBpmCounts()
        {
            Dictionary<string, int> bpmCounts = new Dictionary<string, int>() {
                { "less 70 BPM" , 0 },
                { "70 to 100 BPM" , 0 },
                { "101 to 110 BPM" , 0 },
                { "111 to 120 BPM" , 0 },
                { "121 to 130 BPM" , 0 },
                { "131 to 140 BPM" , 0 },
                { "over 140 BPM" , 0 }
            };

            foreach (var track in _playlistManager.GetTrackList())
            {
                // The lower bound of zero keeps tracks without tempo data out of the lowest band.
                if (track.Bpm > 0 && track.Bpm < 70)
                {
                    bpmCounts["less 70 BPM"]++;
                }

                if (track.Bpm >= 70 && track.Bpm <= 100)
                {
                    bpmCounts["70 to 100 BPM"]++;
                }

                if (track.Bpm >= 101 && track.Bpm <= 110)
                {
                    bpmCounts["101 to 110 BPM"]++;
                }

                if (track.Bpm >= 111 && track.Bpm <= 120)
                {
                    bpmCounts["111 to 120 BPM"]++;
                }

                if (track.Bpm >= 121 && track.Bpm <= 130)
                {
                    bpmCounts["121 to 130 BPM"]++;
                }

                if (track.Bpm >= 131 && track.Bpm <= 140)
                {
                    bpmCounts["131 to 140 BPM"]++;
                }

                if (track.Bpm > 140)
                {
                    bpmCounts["over 140 BPM"]++;
                }
            }

            return bpmCounts.ToList();
        }

        /// <summary>
        /// Only single-genre tracks are counted, matching RemoveTracksFromPlaylistByGenre. The
        /// result is the top 10 by count, with ties in alphabetical order.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistGenreCounts()
        {
            var counts = new SortedDictionary<string, int>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.Genres.Count == 1)
                {
                    if (!counts.ContainsKey(track.Genres[0]))
                    {
                        counts.Add(track.Genres[0], 0);
                    }

                    counts[track.Genres[0]]++;
                }
            }

            return counts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// Every track counts once under its exact label string; the result is the top 10, with
        /// ties in alphabetical order. RemoveTracksFromPlaylistByLabel compares with the same exact
        /// string equality.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistLabelCounts()
        {
            var counts = new SortedDictionary<string, int>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (!counts.ContainsKey(track.PublishingLabel))
                {
                    counts.Add(track.PublishingLabel, 0);
                }

                counts[track.PublishingLabel]++;
            }

            return counts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// Same scheme, keyed by the exact artist string that RemoveTracksFromPlaylistByArtist
        /// compares against.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistArtistCounts()
        {
            var counts = new SortedDictionary<string, int>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (!counts.ContainsKey(track.Artist))
                {
                    counts.Add(track.Artist, 0);
                }

                counts[track.Artist]++;
            }

            return counts.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// True while a music-type view, rather than the full lists, is loaded.
        /// </summary>
        public Boolean TrackListsAreDisplayingView()
        {
            return !_musicFileTypeInView.Equals(MusicFileTypes.All);
        }

        public MusicFileTypes GetMusicFileTypesBeingDisplayed()
        {
            return _musicFileTypeInView;
        }

        /// <summary>
        /// Composed from the assembly version, the platform identifier and the instance id, in that
        /// order.
        /// </summary>
        public String MakeUserAgentString()
        {
            return String.Format("Trackhunter/{0} ({1}), {2}, www.vendor-site.example", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        public String MakeRefererString()
        {
            return String.Format("http://www.vendor-site.example/Application/{0}/{1}/{2}/", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        /// <summary>
        /// True once any feedback time has been recorded; how long ago it was is not checked.
        /// </summary>
        public Boolean FeedbackSentRecently()
        {
            return _appSettings.FeedbackGiven != DateTime.MinValue;
        }

        /// <summary>
        /// Changes settings in memory only; the time is stored with the next settings save.
        /// </summary>
        public void NewFeedbackSent()
        {
            _appSettings.FeedbackGiven = DateTime.Now;
        }

        public void OpenNewsletterSignupDialog()
        {
            // The dialog posts the URL-encoded instance id as a form field, which is why the form
            // content-type header is set.
            var webDialogSpec = new WebDialogSpec()
                {
                    Action = WebDialogActions.NewsletterSignup,
                    Title = "Newsletter",
                    URL = "http://www.vendor-site.example/NewsletterSignup",
                    PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                    Headers = "Content-Type: application/x-www-form-urlencoded"
                };

            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        public void OpenSendFeedbackDialog()
        {
            // The user's email address is added to the query string, URL-encoded, only when the
            // Facebook manager has one.
            var uriToOpen = "http://www.vendor-site.example/GetFeedback";

            if (!String.IsNullOrEmpty(_facebookManager.GetUsersEmailAddress()))
            {
                uriToOpen += "?EmailAddress=" + StringHelper.URLEncode(_facebookManager.GetUsersEmailAddress());
            }

            var webDialogSpec = new WebDialogSpec()
            {
                Action = WebDialogActions.SendFeedback,
                Title = "Feedback",
                URL = uriToOpen,
                PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                Headers = "Content-Type: application/x-www-form-urlencoded"
            };

            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        public void SaveLoginState()
        {
            _facebookManager.SaveState();
        }

        /// <summary>
        /// Falls back from the Facebook user name, to "Profile" plus the id when a profile id above
        /// 0 exists, and finally to a fixed text.
        /// </summary>
        public String GetAutoSyncProfileFriendlyName()
        {
            if (!String.IsNullOrEmpty(_facebookManager.GetUsersName()))
            {
                return _facebookManager.GetUsersName();
            }
            if (_appSettings.ProfileId > 0)
            {
                return String.Concat("Profile ", _appSettings.ProfileId);
            }
            return "Not connected";
        }

        public String GetAutoSyncProfileAvatar()
        {
            return _facebookManager.GetUserAvatarPath();
        }

        public String GetUsersName()
        {
            return _facebookManager.GetUsersName();
        }

        public String GetUsersEmailAddress()
        {
            return _facebookManager.GetUsersEmailAddress();
        }

        /// <summary>
        /// Both checks must pass: a valid email address and a description of at least 10
        /// characters. For example, the description "crash" (5 characters) fails even with a valid
        /// address.
        /// </summary>
        public Boolean SufficientApplicationReportContextInfo(String emailAddress, String problemDescription)
        {
            if (!GeneralHelper.IsValidEmail(emailAddress))
            {
                return false;
            }

            return problemDescription.Length >= 10;
        }

        /// <summary>
        /// Does nothing when a job is already running. The outcome arrives through
        /// SendAppReportFinishedEvent.
        /// </summary>
        public void SendApplicationReportAsync(String emailAddress, String description)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // "SendingAppReport" is the name BackgroundJobManager.JobName reports while this
                // job runs.
                BackgroundJobManager.StartJob(delegate { PerformSendApplicationReportInBackground(emailAddress, description); }
                    , "SendingAppReport", "Sending application report..", true);
            }
        }

        /// <summary>
        /// Any exception from SendApplicationReport becomes a failed result. This way the finished
        /// event always fires and the job is always torn down in the usual ShowJobFinished, Pause,
        /// CleanupJob order.
        /// </summary>
        private void PerformSendApplicationReportInBackground(String emailAddress, String description)
        {
            SendCrashReportResult res;

            try
            {
                res = SendApplicationReport(emailAddress, description);
            }
            catch (Exception)
            {
                res = new SendCrashReportResult() { Message = "Failed for unspecified reason", Successful = false };
            }

            if (SendAppReportFinishedEvent != null)
            {
                SendAppReportFinishedEvent(res);
            }

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// Creates the report file, sends it and deletes it. If no file path comes back, nothing is
        /// sent and the default "Unknown error" result is returned. A failed delete is logged
        /// without changing the send result.
        /// </summary>
        public SendCrashReportResult SendApplicationReport(String emailAddress, String description)
        {
            var crashReportPath = Utils.CreateApplicationReport(null, "ThApplicationReport", emailAddress, description, _appSettings);
            var result = new SendCrashReportResult() { Message = "Unknown error", Successful = false };

            if (!String.IsNullOrEmpty(crashReportPath))
            {
                result = Utils.SendApplicationReport(crashReportPath);

                // report file no longer needed
                try
                {
                    File.Delete(crashReportPath);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting ApplicationReport[" + crashReportPath + "]", false));
                }
            }

            return result;
        }

        public Boolean IsAutoSyncCatchupOn()
        {
            return AutoSyncManager.CatchupIsOn();
        }

        #region testing access
        // for testing
        internal SerializableDictionary<String, DateTime> GetDataSourceLastFetchTimes()
        {
            return _datasourceManager.GetLastFetchTimes();
        }

        // for testing
        internal TrackListManager GetPlaylistManager()
        {
            return _playlistManager;
        }

        // for testing
        internal TrackListManager GetShortlistManager()
        {
            return _shortlistManager;
        }
        #endregion

        private void FireAppLoadEvent(String message)
        {
            if (AppLoadEvent != null)
                AppLoadEvent(this, message);
        }

        // Advanced Access
        public Boolean DatabaseWasReset { get { return _dataAccessManager.DatabaseWasReset; } }
        /// <summary>
        /// Both properties forward the data access manager's record of the reset that a corrupt
        /// database triggers in Setup.
        /// </summary>
        public String DatabaseResetPath { get { return _dataAccessManager.DatabaseResetPath; } }

        public String GetChatUserID()
        {
            return _appSettings.ChatUserId;
        }

        public int GetUnreadChatMessagesCount()
        {
            return ChatManager.UnreadMessageCount;
        }

        /// <summary>
        /// Runs only the profile update with context 2, not the full Housekeeping. It is skipped
        /// while an auto-sync poll runs, and while any background job runs unless the environment
        /// allows concurrent database calls.
        /// </summary>
        private void HousekeepingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // don't do housekeeping if autosyncing, we risk replication issues
            if (!AutoSyncPollInProgress())
            {
                // we also don't want to do housekeeping if background processing somethings as the user will experience degraded response (e.g. filtering) but app isn't expected to be actually in-use while background job running
                if (_envSettings.ConcurrentDatabaseCalls || !BackgroundJobManager.IsProcessing(false))
                {
                    UpdateApplicationProfileAndFetchServerData(2);
                }
            }
        }

        /// <summary>
        /// remove offline previews for a given set
        /// note will try to remove it from all sets if it exists, has to be to avoid orphaned files
        /// </summary>
        public void ClearPlaylistPreloads()
        {
            // Clearing the playlist set also unpreloads matching shortlist items, because
            // ClearPreloads looks each track up in both lists.
            List<DLL_Track> allTracks = new List<DLL_Track>();
            allTracks.AddRange(_playlistManager.GetPreloadedTracks());

            ClearPreloads(allTracks);
        }

        public void ClearShortlistPreloads()
        {
            List<DLL_Track> allTracks = new List<DLL_Track>();
            allTracks.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(allTracks);
        }

        public void ClearAllPreloads()
        {
            List<DLL_Track> allTracks = new List<DLL_Track>();
            allTracks.AddRange(_playlistManager.GetPreloadedTracks());
            allTracks.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(allTracks);
        }

        public void ClearPreload(DLL_Track track)
        {
            ClearPreloads(new List<DLL_Track>() { track });
        }

        /// <summary>
        /// Incremented through PlaylistTrackWasListened and reset by Housekeeping once it has
        /// recorded the listened event.
        /// </summary>
        private static long _playlistTracksListenedThisSession = 0;

        public static void PlaylistTrackWasListened()
        {
            _playlistTracksListenedThisSession += 1;
        }

        /// <summary>
        /// Each passed track is looked up in both lists, and the matching list item, not the passed
        /// object, is unpreloaded, saved and reported. A track on both lists counts twice. The
        /// notification quotes the number passed in, before anything is checked.
        /// PreloadsChangedEvent fires only when at least one item changed.
        /// </summary>
        public void ClearPreloads(List<DLL_Track> tracks)
        {
            // Incase we want to clear multiple
            if (tracks != null && tracks.Count > 0)
            {
                RaiseShowNotificationMessageEvent(
                    NotificationMessage.General,
                    String.Format("Clearing {0} offline previews", tracks.Count)
                );

                var tracksCleared = 0;

                foreach (DLL_Track track in tracks)
                {
                    DLL_Track listItem = _playlistManager.GetTrackListItemThatMatches(track);

                    // Items with no preloaded preview are skipped, so repeating the call for the
                    // same tracks changes nothing.
                    if (listItem != null && !string.IsNullOrEmpty(listItem.PreloadedPreviewURL))
                    {
                        listItem.UnPreload();
                        // Each list's copy is saved under its own list type, so the two stored
                        // rows stay in step.
                        _dataAccessManager.UpdateTrackInList(listItem, TrackListType.Playlist, "Unpreload");
                        RaiseTrackUpdatedEvent(listItem, TrackListType.Playlist);
                        tracksCleared++;
                    }

                    listItem = _shortlistManager.GetTrackListItemThatMatches(track);

                    if (listItem != null && !string.IsNullOrEmpty(listItem.PreloadedPreviewURL))
                    {
                        listItem.UnPreload();
                        _dataAccessManager.UpdateTrackInList(listItem, TrackListType.Shortlist, "Unpreload");
                        RaiseTrackUpdatedEvent(listItem, TrackListType.Shortlist);
                        tracksCleared++;
                    }
                }

                if (tracksCleared > 0)
                {
                    RaisePreloadsChangedEvent();
                }
            }
        }

        private void CollectAndExposeDetailedVersionInformation()
        {
            // Cached in the static field so DetailedVersionInformation can return it without
            // rebuilding.
            _detailedVersionInformation = GetDetailedVersionInformation();
        }

        /// <summary>
        /// Builds a multi-line text with the profile id, the instance id, the core and APICommon
        /// assembly versions, and each source's configuration version.
        /// </summary>
        private String GetDetailedVersionInformation()
        {
            string returnString = "ProfileID: " + GetRemoteProfileID() + "\n";
            returnString = returnString + "InstanceID: " + GetAppInstanceID() + "\n";
            returnString = returnString + "\nCode version info:\n";
            returnString = returnString + "Core: " + GetCodeVersion() + "\n";

            // add APICommon as well
            var apiCommonAssembly = typeof(GeneralHelper).Assembly.GetName();
            // The APICommon name and version come from the assembly that defines GeneralHelper.
            returnString = returnString + "(" + apiCommonAssembly.Name + ") Library: " + apiCommonAssembly.Version + "\n";

            returnString = returnString + "\nMusic source config version info:\n";

            // One line per source configuration, in the order the datasource manager returns them.
            foreach (var row in _datasourceManager.GetConfigurationVersionInformation())
            {
                returnString = returnString + row.Key + ": " + row.Value + "\n";
            }


            return returnString;
        }

        public void ProcessTaggedTrack(DLL_Track trackTagged)
        {
            // A tagged track leaves the shortlist only when the setting asks for it. The removal
            // is forced and skips the prompt, but it is still refused while a price recheck runs.
            if (GetApplicationSettings().RemoveFileFromShortlistAfterTagging)
            {
                RemoveTrackFromShortlist(trackTagged, true, true);
            }
        }

        private static void HandleAutoSyncPollFinishedEvent()
        {
            if (AutoSyncPollFinished != null)
            {
                AutoSyncPollFinished();
            }
        }

        private static void HandleAutoSyncPollStartedEvent()
        {
            if (AutoSyncPollStarted != null)
            {
                AutoSyncPollStarted();
            }
        }

        // internal allows us to invoke from tests
        internal void HandleAutoSyncPollErrorEvent(MessageType type, String message)
        {
            // Errors become a modal message; every other message type becomes a non-blocking
            // notification.
            if (type.Equals(MessageType.Error))
            {
                RaiseShowMessageEvent("AutoSync", message, MessageType.Error, MessageButtons.Ok);
            }
            else
            {
                RaiseShowNotificationMessageEvent(NotificationMessage.General, message);
            }
        }

        // internal allows us to invoke from tests
        internal void HandleAutoSyncLocalQueueChanged(int count)
        {
            if (AutoSyncLocalQueueChanged != null)
            {
                AutoSyncLocalQueueChanged(count);
            }
        }

        /// <summary>
        /// Passes the free playlist and shortlist capacity so a poll adds no more than fits: with
        /// MaxTracklistItems 1000 and 950 playlist tracks, the playlist figure is 50. The poll is
        /// skipped while a job runs, unless concurrent database calls are allowed.
        /// </summary>
        private void AutoSyncTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_envSettings.ConcurrentDatabaseCalls || !BackgroundJobManager.IsProcessing(false))
            {
                AutoSyncManager.PollChanges(
                    ApplicationLogic.MaxTracklistItems - _playlistManager.GetTrackList().Count,
                        ApplicationLogic.MaxTracklistItems - _shortlistManager.GetTrackList().Count,
                    TrackListsAreDisplayingView()
                );
            }

            // AutoReset false marks the one-shot tick that DoAutoSync sets up. The normal interval
            // and repeating mode are restored here, even when this tick skipped the poll.
            if (!_autoSyncTimer.AutoReset)
            {
                _autoSyncTimer.Stop();
                _autoSyncTimer.Interval = (_envSettings.AutoSyncPollIntervalSeconds) * 1000;
                _autoSyncTimer.AutoReset = true;
                _autoSyncTimer.Start();
            }
        }

        public Boolean AutoSyncLocalChangesExist()
        {
            // True while local changes are waiting to be sent.
            return AutoSyncManager.LocalQueueCount > 0;
        }

        /// <summary>
        /// Forces a near-immediate poll by turning the timer into a one-shot with a 1 ms interval;
        /// AutoSyncTimerElapsed then restores the normal schedule. Nothing happens unless auto sync
        /// is active, its timer is running and no poll is already in progress.
        /// </summary>
        public void DoAutoSync()
        {
            // clear this to force an immediate auto sync then once done restore it to its original value if active
            if (_appSettings.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.PollInProgress())
            {
                // Stopping before changing AutoReset and Interval makes the next start use the new
                // values.
                _autoSyncTimer.Stop();
                _autoSyncTimer.AutoReset = false;
                _autoSyncTimer.Interval = 1;
                _autoSyncTimer.Start();
            }
        }

        /// <summary>
        /// Flips the catch-up flag. Switching it on also requests an immediate poll when auto sync
        /// is running.
        /// </summary>
        private void ToggleAutoSyncCatchup()
        {
            if (AutoSyncManager.CatchupIsOn())
            {
                AutoSyncManager.Catchup(false);
                LogWriter.Debug("Switched AutoSyncCatchup Off");
            }
            else
            {
                AutoSyncManager.Catchup(true);
                LogWriter.Debug("Switched AutoSyncCatchup On");

                // clear this to force an immediate auto sync then restore it to its original value if active
                if (_appSettings.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.PollInProgress())
                {
                    DoAutoSync();
                }
            }
        }

        /// <summary>
        /// Returns the resulting auto-sync state. Switching on without a profile (id below 0) only
        /// shows a message. Switching on with the default Cancel argument asks the user: Cancel
        /// leaves auto sync off and the timer untouched, No turns it on, and Yes turns it on and
        /// asks other devices for their data. Without a message subscriber the prompt returns
        /// Cancel, so nothing changes. Switching off clears the queue of unsent local changes.
        /// </summary>
        public Boolean ToggleAutoSyncState(MessageResult userResponse = MessageResult.Cancel)
        {
            var switchingOn = !_appSettings.AutoSyncActive;

            if (switchingOn && _appSettings.ProfileId < 0)
            {
                RaiseShowMessageEvent("Facebook Account Required for AutoSync",
                    "Please connect Trackhunter to your Facebook account to use Trackhunter on multiple devices", MessageType.Exclamation, MessageButtons.Ok);
                // Returns the unchanged state, which is false here because switching on was
                // requested.
                return _appSettings.AutoSyncActive;
            }

            if (switchingOn)
            {
                if (userResponse == MessageResult.Cancel)
                {
                    var response = RaiseShowMessageEvent(
                        "AutoSync",
                        "As you've just switched AutoSync on, would you like to pull the data that already exists on your other devices onto this device?",
                        MessageType.Question,
                        MessageButtons.YesNoCancel);

                    userResponse = response;
                }

                // two phase because we'll go from cancel to specified
                if (userResponse != MessageResult.Cancel)
                {
                    // Splitting the check this way lets a caller pass an answer directly and skip
                    // the prompt. The login-clearing code passes Cancel only while auto sync is
                    // on, so it always takes the switching-off branch.
                    _appSettings.AutoSyncActive = true;
                }

                if (userResponse == MessageResult.Yes)
                {
                    // Asks other devices to send their data; the notification explains that this
                    // can take a while.
                    AutoSyncManager.SendGetDataFromAnotherDeviceRequest();
                    RaiseShowNotificationMessageEvent(NotificationMessage.General, "Waiting for data from another device, make sure your other device is switched on and AutoSync is enabled, it can take some time depending on the amount of data.");
                }
            }
            else
            {
                _appSettings.AutoSyncActive = false;
                // Pending local changes are discarded when auto sync is turned off.
                AutoSyncManager.ClearLocalQueue();
            }

            // The timer is touched only after a decision: always when switching off, and when
            // switching on only if the user did not cancel.
            if (!switchingOn || userResponse != MessageResult.Cancel)
            {
                SetAutoSyncTimer(switchingOn);
            }

            // Once auto sync is on, an immediate poll is requested so that a pull request or
            // pending changes go out without waiting a full interval.
            if (_appSettings.AutoSyncActive)
            {
                DoAutoSync();
            }

            return _appSettings.AutoSyncActive;
        }

        /// <summary>
        /// Always returns true. The collected data goes out on the next poll, which DoAutoSync
        /// brings forward only when auto sync is active and idle.
        /// </summary>
        public Boolean SendAllAutoSyncDataToOtherDevices()
        {
            RaiseShowNotificationMessageEvent(NotificationMessage.General, "Collecting data to send to other Trackhunter device");

            // Gathers the datasource settings and the contents of both lists for sending.
            AutoSyncManager.CollectDataToSendToOtherDevices(_datasourceManager, _playlistManager, _shortlistManager);
            DoAutoSync();

            RaiseShowNotificationMessageEvent(NotificationMessage.General, "Data collected and sent to other Trackhunter device");

            return true;
        }

        /// <summary>
        /// Stopping before Start restarts the countdown, so the first poll comes one full interval
        /// after this call.
        /// </summary>
        private void SetAutoSyncTimer(Boolean state)
        {
            if (state)
            {
                if (_autoSyncTimer.Enabled)
                {
                    _autoSyncTimer.Stop();
                }

                _autoSyncTimer.Start();
            }
            else
            {
                _autoSyncTimer.Stop();
            }
        }

        public Boolean IsAutoSyncActive()
        {
            return _appSettings.AutoSyncActive;
        }

        public Boolean AutoSyncPollInProgress()
        {
            return AutoSyncManager.PollInProgress();
        }

        public String GetAppInstanceID()
        {
            return _appSettings.ApplicationInstanceId;
        }

        /// <summary>
        /// Only -1 reads as "Not set"; any other value is printed with the invariant culture.
        /// </summary>
        public String GetRemoteProfileID()
        {
            if (_appSettings.ProfileId == -1)
                return "Not set";
            else
                return _appSettings.ProfileId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Version of the assembly that holds this class. It is used in logs, the user agent, the
        /// profile update, the version text and the last-active-version setting.
        /// </summary>
        public static Version GetCodeVersion()
        {
            Assembly coreAssembly = typeof(ApplicationLogic).Assembly;
            AssemblyName assemblyName = coreAssembly.GetName();

            return assemblyName.Version;
        }

        public InAppMessage GetInAppMessage()
        {
            return InAppMessageManager.GetMessage();
        }

        /// <summary>
        /// Returns a fixed sample message built locally, for previewing how in-app messages
        /// display.
        /// </summary>
        public InAppMessage GetTestInAppMessage()
        {
            var testMessage = new InAppMessage("test", DateTime.Now, TargetPlatforms.Undefined, null,
                ExpirationCriterias.OneOff, DisplayCriterias.Paused, "http://www.vendor-site.example/InAppMessaging/PodcastPromo.html", DateTime.MinValue,
                new List<InAppMessageActionButton> { 
                    new InAppMessageActionButton("See the Podcast", "www.vendor-site.example/Podcast")
                    ,new InAppMessageActionButton("Subscribe", "www.vendor-site.example/Podcasts/podcast.xml")
                });

            return testMessage;
        }

        public void MarkInAppMessageRead(InAppMessage message)
        {
            InAppMessageManager.MarkMessageRead(message.MessageID);
        }

        public void MarkInAppMessageActionTaken(InAppMessage message, String actionTaken)
        {
            InAppMessageManager.MarkMessageActionTaken(message.MessageID, actionTaken);
        }

        /// <summary>
        /// The combined platform and OS text is truncated to 50 characters, so a long OS version
        /// string is cut rather than lengthening the identifier.
        /// </summary>
        private String BuildPlatformIdentifier()
        {
            //get operating system information
            return StringHelper.TruncateString(_envSettings.PlatformIdentifier + ":" + Environment.OSVersion, 50);
        }

        /// <summary>
        /// Makes sure a valid instance id exists, then sends the profile update with any queued
        /// actions and the context code. It returns true only when the reply deserialises into a
        /// non-null response, whose remote profile and in-app messages are then applied. A
        /// deserialisation exception returns false without logging. An unsuccessful send, or a null
        /// response, is logged as an error.
        /// </summary>
        internal Boolean UpdateApplicationProfileAndFetchServerData(int context)
        {
            var coreVersion = GetCodeVersion();

            if (!ApiUtils.ApplicationInstanceIdIsValid(_appSettings.ApplicationInstanceId))
            {
                // A new id is generated from the platform identifier, the four-part core version
                // and a random 10-character string. It is then stored in settings, in the static
                // copy and in the database.
                var applicationInstanceEntity = new ApplicationInstanceEntity(PlatformIdentifier, coreVersion.ToString(4), StringHelper.RandomString(10));
                _appSettings.ApplicationInstanceId = ApiUtils.GenerateApplicationInstanceIdFromEntity(applicationInstanceEntity);
                ApplicationInstanceId = _appSettings.ApplicationInstanceId;
                SaveApplicationSettings();
            }

            // Queued actions are sent along with the profile update.
            var actions = ActionManager.GetActionsToConsumeRemotely();

            // assemble request
            OperationResponse result = ApiUtils.SendApplicationProfileUpdate(_appSettings.ApplicationInstanceId, PlatformIdentifier, coreVersion, _appSettings.GeoLocationCountryCode, actions, context);

            if (result.Success)
            {
                LogWriter.Debug(result);

                // Actions are marked consumed as soon as the send succeeds, before the reply is
                // parsed, so a reply that fails to parse does not leave them unmarked.
                ActionManager.MarkActionsConsumed(actions);

                try
                {
                    // The reply text is XML carrying the remote profile and any queued in-app
                    // messages.
                    var updateResponse = SerializerHelper.DeserializeFromXml<ProfileUpdatePiggybackResponse>(result.Message);

                    if (updateResponse != null)
                    {
                        RemoteAppProfile = updateResponse.RemoteAppProfile;
                        // New in-app messages are queued for GetInAppMessage.
                        InAppMessageManager.QueueMessages(updateResponse.InAppMessages);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A parse failure returns false without logging, and the actions already
                    // marked consumed stay marked.
                    return false;
                }
            }

            LogWriter.Error(result);

            return false;
        }

        public DataAccessManager GetDataAccessManager()
        {
            return _dataAccessManager;
        }

        public DatasourceManager GetDatasourceManager()
        {
            return _datasourceManager;
        }

        public TrackHistoryManager GetTrackHistoryManager()
        {
            return _trackHistoryManager;
        }

        public Boolean IsFollowingSomething()
        {
            // True when any include filter exists; followed artists and labels are stored as
            // include filters.
            return _filterManager.HasIncludeFilters();
        }

        /// <summary>
        /// Values of every filter under the "artist" key, as FilterManager.GetFiltersByKey returns
        /// them.
        /// </summary>
        public List<string> GetFollowedArtists()
        {
            var artists = new List<string>();

            foreach (var followedArtist in _filterManager.GetFiltersByKey("artist"))
            {
                artists.Add(followedArtist.Value);
            }

            return artists;
        }

        /// <summary>
        /// Adds an include filter that matches names containing the trimmed text, and persists it
        /// at once through AddFilter.
        /// </summary>
        public void FollowArtist(String artistName)
        {
            if (FollowNameIsValid(artistName))
            {
                AddFilter(new DLL_Filter("artist", "include", artistName.Trim(), "contains"));
            }
        }

        /// <summary>
        /// Builds the same filter shape as FollowArtist so RemoveFilters can match it. Both sides
        /// are trimmed, so surrounding spaces do not stop a match.
        /// </summary>
        public void UnFollowArtist(String artistName)
        {
            if (FollowNameIsValid(artistName))
            {
                RemoveFilters(new List<DLL_Filter> { new DLL_Filter("artist", "include", artistName.Trim(), "contains") });
            }
        }

        /// <summary>
        /// Values of every filter under the "label" key.
        /// </summary>
        public List<string> GetFollowedPublishingLabels()
        {
            var publishingLabels = new List<string>();

            foreach (var followedPublishingLabel in _filterManager.GetFiltersByKey("label"))
            {
                publishingLabels.Add(followedPublishingLabel.Value);
            }

            return publishingLabels;
        }

        public void FollowPublishingLabel(String publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                AddFilter(new DLL_Filter("label", "include", publishingLabelName.Trim(), "contains"));
            }
        }

        public void UnFollowPublishingLabel(String publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                RemoveFilters(new List<DLL_Filter> { new DLL_Filter("label", "include", publishingLabelName.Trim(), "contains") });
            }
        }

        /// <summary>
        /// Expects a non-null string. The text is trimmed before the check, so empty and
        /// whitespace-only names are rejected.
        /// </summary>
        public static Boolean FollowNameIsValid(String followName)
        {
            return !String.IsNullOrEmpty(followName.Trim());
        }

        public String BuildSeeItOnURL(DLL_TrackSource trackSource)
        {
            return _datasourceManager.BuildSeeItOnURL(trackSource);
        }

        public CustomFindItOnLink[] GetCustomFindItOnLinks()
        {
            return _customFindItOnLinks.ToArray();
        }

        /// <summary>
        /// Returns false when a job is running. The search action is recorded only when the search
        /// actually starts.
        /// </summary>
        public Boolean SearchForTracks(SearchCriteria searchCriteria)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ActionManager.SaveSearchAction();
                return DoSearchForTracks(searchCriteria, true);
            }

            return false;
        }

        /// <summary>
        /// Checks the job manager again because GetMoreByArtist and GetMoreByPublishingLabel call
        /// this directly. The job title lists each non-empty criterion, for example: Searching for
        /// artist "X"..
        /// </summary>
        private Boolean DoSearchForTracks(SearchCriteria searchCriteria, Boolean isTrueSearch)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                String extraLogDetail = "";

                if (!String.IsNullOrEmpty(searchCriteria.Artist))
                {
                    extraLogDetail += " artist \"" + searchCriteria.Artist + "\"";
                }
                if (!String.IsNullOrEmpty(searchCriteria.Title))
                {
                    extraLogDetail += " title \"" + searchCriteria.Title + "\"";
                }
                if (!String.IsNullOrEmpty(searchCriteria.Label))
                {
                    extraLogDetail += " label \"" + searchCriteria.Label + "\"";
                }

                LogWriter.Debug("Start TrackSearch()");

                BackgroundJobManager.StartJob(delegate { BackgroundTrackSearch(searchCriteria, isTrueSearch); }, "Searching for" + extraLogDetail + "..");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Warns when the last refresh plus ExchangeRateStaleThesholdDays is not in the future.
        /// With a threshold of 7 days and a refresh at noon on the 1st, the warning starts at noon
        /// on the 8th. DateTime.MinValue means the rates were never refreshed and selects the
        /// second wording.
        /// </summary>
        public void StartupChecks()
        {
            if (DataAccessManager.IsInitialised)
            {
                DateTime lastCheckedExchangeRates = CurrencyManager.ExchangeRatesLastRefreshed(_appSettings.CurrencyCode);
                LogWriter.Info("Exchange Rates Last Refreshed [" + lastCheckedExchangeRates + "]");

                if (lastCheckedExchangeRates.AddDays(ExchangeRateStaleThesholdDays) <= DateTime.Now)
                {
                    if (lastCheckedExchangeRates != DateTime.MinValue)
                    {
                        RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not been refreshed since " + lastCheckedExchangeRates.ToLongDateString() + " and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@vendor-site.example", MessageType.Exclamation, MessageButtons.Ok);
                    }
                    else
                    {
                        RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not yet been refreshed and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@vendor-site.example", MessageType.Exclamation, MessageButtons.Ok);
                    }
                }
            }
            LogWriter.Debug("StartupChecks finished");
        }

        #region GUIRelay

        internal void RaisePreloadsChangedEvent()
        {
            if (PreloadsChangedEvent != null)
                PreloadsChangedEvent();
        }

        internal void RaiseOpenWebDialogEvent(WebDialogSpec webDialogSpec)
        {
            if (OpenWebDialogEvent != null)
                OpenWebDialogEvent(webDialogSpec);
        }

        internal void RaiseShowNotificationMessageEvent(NotificationMessage messageType, String message)
        {
            if (ShowNotificationMessageEvent != null)
            {
                ShowNotificationMessageEvent(messageType, message);
            }
        }

        /// <summary>
        /// Prompts that test for Yes treat the Cancel returned without a subscriber as declined.
        /// CloseApplication tests for No, so it goes ahead.
        /// </summary>
        internal MessageResult RaiseShowMessageEvent(String title, String message, MessageType messageType, MessageButtons messageButtons)
        {
            if (ShowMessageEvent != null)
            {
                return ShowMessageEvent(title, message, messageType, messageButtons);
            }

            return MessageResult.Cancel;
        }
        #endregion

        #region BackgroundSearchMethods

        /// <summary>
        /// Queries each search-enabled datasource in turn and adds its results to the playlist.
        /// Each source advances progress by 100 divided by the source count, 25 points for four
        /// sources. The loop ends when the playlist is full, when MaxSearchResults new tracks have
        /// been added, or when the user stops the job. stoppedWithResults is true only for a stop
        /// below the result cap, so reaching the cap is recorded as finished rather than cancelled.
        /// </summary>
        private void BackgroundTrackSearch(SearchCriteria searchCriteria, Boolean isTrueSearch)
        {
            var stoppedWithResults = false;
            var datasources = _datasourceManager.GetRegisteredDatasourcesForSearching();
            var numberOfDatasources = datasources.Count;

            if (numberOfDatasources > 0)
            {
                double progress = 0;
                double stepAmount = 100.0 / numberOfDatasources;

                var totalForSearch = 0;

                var datasourceCounter = 0;

                foreach (var datasource in datasources)
                {
                    datasourceCounter++;

                    // Checked before each source. A full playlist ends the search with a message
                    // and a final 100 progress report.
                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        RaiseSearchTracksProgressEvent(100, 0);
                        // The break leaves stoppedWithResults false, so a full playlist is
                        // recorded as a finished search.
                        break;
                    }

                    var searchResults = new List<DLL_Track>();

                    // A ContentFetchException leaves this source with no results, and the loop
                    // moves on to the next source.
                    try
                    {
                        searchResults = datasource.SearchTrackData(searchCriteria);
                    }
                    catch (ContentFetchException)
                    {
                    }

                    var tracksAddedFromDatasource = 0;
                    var filteredSearchResults = new List<DLL_Track>();

                    foreach(var track in searchResults)
                    {
                        // Client-side filtering applies only when exactly one criterion is set;
                        // the result must then contain that text, ignoring case. With two or more
                        // criteria, or none, every result is kept as the datasource returned it.
                        // For example, an artist-only search for "dj" keeps "DJ Foo" and drops
                        // "Bar".
                        if (
                            (String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Title) || !String.IsNullOrEmpty(searchCriteria.Label) ||
                            track.Artist.ToLower().Contains(searchCriteria.Artist.ToLower()))
                            && (String.IsNullOrEmpty(searchCriteria.Title) || !String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Label) ||
                            track.Title.ToLower().Contains(searchCriteria.Title.ToLower()))
                            && (String.IsNullOrEmpty(searchCriteria.Label) || !String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Title) ||
                            track.PublishingLabel.ToLower().Contains(searchCriteria.Label.ToLower()))
                        )
                        {
                            filteredSearchResults.Add(track);
                        }
                    }

                    searchResults = filteredSearchResults;

                    // Drops results from the end until the count fits the remaining allowance.
                    // With MaxSearchResults 100, 90 already added and 15 results, 5 are removed.
                    while (totalForSearch + searchResults.Count > MaxSearchResults)
                    {
                        searchResults.Remove(searchResults[searchResults.Count - 1]);
                    }

                    if (searchResults.Count > 0)
                    {
                        // Passing true records the additions for auto sync.
                        var trackListAdditions = AddOrUpdateTracksToPlaylist(searchResults, true);

                        tracksAddedFromDatasource = trackListAdditions.Count;
                        // The total grows by tracks actually added, not by results, so results
                        // that only update existing tracks do not use up the allowance.
                        totalForSearch += tracksAddedFromDatasource;

                        // The skip buffer is recomputed after each source's additions so
                        // remaining-time estimates stay current.
                        RecalculatePlaylistSkipBuffer();

                        // Only newly added tracks are announced to the interface.
                        RaiseTracksAddedToPlaylistEvent(trackListAdditions);
                    }

                    // Reaching the cap requests a stop, which the StopIsPending check below turns
                    // into the end of the loop.
                    if (totalForSearch >= MaxSearchResults)
                    {
                        BackgroundJobManager.MarkToStop();
                    }

                    progress += stepAmount;

                    RaiseSearchTracksProgressEvent((int)progress, tracksAddedFromDatasource);

                    // The job frame gets the percentage of sources completed, separately from the
                    // search progress event.
                    DoJobFrameUpdate(
                        null, JobProgressHelper.CalculatePercentCompleteForCurrentTask(datasources.Count(), datasourceCounter), JobActionResult.Success, true
                        );

                    if (BackgroundJobManager.StopIsPending())
                    {
                        if (totalForSearch < MaxSearchResults)
                        {
                            stoppedWithResults = true;
                        }

                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }
                }
            }
            else
            {
                // With no search sources, progress still jumps to 100 so the interface can close
                // out the search.
                RaiseSearchTracksProgressEvent(100, 0);
            }

            // This job ends without the Pause call that most other jobs make between
            // ShowJobFinished and CleanupJob.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.CleanupJob();

            LogWriter.Debug("Finished TrackSearch()");

            if (stoppedWithResults)
            {
                if (isTrueSearch)
                {
                    ActionManager.SaveSearchCancelledAction();
                }
                else
                {
                    ActionManager.SaveGetCancelledAction();
                }
            }
            else
            {
                if (isTrueSearch)
                {
                    ActionManager.SaveSearchFinishedAction();
                }
                else
                {
                    ActionManager.SaveGetFinishedAction();
                }
            }
        }

        #endregion

        #region Setup Methods
        public void RefreshExchangeRates()
        {
            CurrencyManager.RefreshExchangeRates(_appSettings.CurrencyCode, false);
        }

        public void SetupGeoLocation()
        {
            _datasourceManager.SetGeoLocationOnDatasources(_appSettings.GeoLocationCountryCode);
        }

        /// <summary>
        /// Applies the proxy to both ContentFetcher and ApiUtils, or clears both when the setting
        /// is off. The address gains an http prefix if it lacks one and is written back into
        /// settings. bypassOnLocal is false, so local addresses also go through the proxy.
        /// Credentials are attached only for a non-empty user name, and the log shows the password
        /// as asterisks of the same length. Any exception is logged and the caller continues.
        /// </summary>
        public void SetupProxy()
        {
            if (_appSettings.UseProxy)
            {
                try
                {
                    _appSettings.ProxyAddress = StringHelper.EnsureUrlHasHttpProtocol(_appSettings.ProxyAddress);
                    WebProxy proxy = new WebProxy(new Uri(_appSettings.ProxyAddress), false);
                    LogWriter.Info("Setting proxy URL[" + _appSettings.ProxyAddress + "]");

                    if (_appSettings.ProxyUsername != null && !_appSettings.ProxyUsername.Equals(""))
                    {
                        proxy.Credentials = new NetworkCredential(_appSettings.ProxyUsername, _appSettings.ProxyPassword);
                        LogWriter.Info("Adding credentials to proxy Username[" + _appSettings.ProxyUsername + "] Password[" +
                                       new string('*', _appSettings.ProxyPassword.Length) + "]");
                    }

                    ContentFetcher.SetProxy(proxy);
                    ApiUtils.SetProxy(proxy);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed setting up proxy for address[" + _appSettings.ProxyAddress + "]", false));
                }
            }
            else
            {
                ContentFetcher.SetProxy(null);
                ApiUtils.SetProxy(null);
            }
        }
        #endregion

        /// <summary>
        /// Returns a local cover-image path or null. An existing file under any extension that
        /// FindCoverArtFileUsingDifferentExtentions tries is reused without downloading; otherwise
        /// the datasource manager downloads to the extension-less base path. Null comes back when
        /// the track has no cover URL, when the folder cannot be ensured, or when anything throws.
        /// </summary>
        public String DownloadCoverArt(DLL_Track track)
        {
            if (!String.IsNullOrEmpty(track.CoverURL))
            {
                try
                {
                    // If EnsureDirectoryExists returns false, the method returns null without
                    // attempting a download.
                    if (Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                    {
                        // The file name comes from MakeCoverArtFilename. CleanupCoverArt matches
                        // files against the same name to decide what to keep.
                        var pathToCoverArtWithoutExtension = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));
                        var pathToCoverArt = Utils.FindCoverArtFileUsingDifferentExtentions(pathToCoverArtWithoutExtension);

                        // prevents a second call out for the cover art, just reuse the file we already have
                        if (!String.IsNullOrEmpty(pathToCoverArt))
                        {
                            return pathToCoverArt;
                        }

                        return _datasourceManager.DownloadCoverArt(track, pathToCoverArtWithoutExtension);
                    }

                    return null;
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading cover art", false));
                    return null;
                }
            }

            return null;
        }

        // useful in the track editor if media playback resulting in no preloaded preview yet
        public String DownloadCoverArtFromURL(DLL_Track track, String overrideUrl)
        {
            // Unlike DownloadCoverArt, this always downloads from the given URL and does not look
            // for an existing file first.
            try
            {
                if (Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    var pathToCoverArt = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));
                    return ContentFetcher.DownloadCoverArtFromURL(overrideUrl, pathToCoverArt);
                }

                return null;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading cover art from specific URL[" + overrideUrl + "]", false));
                return null;
            }
        }

        public String GetWhatsNewText(Boolean hasApplicationRunBefore, Boolean checkVersion)
        {
            var whatsNewText = "";
            var currentVersion = GetCodeVersion();

            LogWriter.Debug("Checking whether current version [" + currentVersion + "] is an update");

            if (!checkVersion || hasApplicationRunBefore)
            {
                // Any one of these conditions loads the file: no version check requested, no
                // stored last version, or a current version newer than the stored one.
                if (!checkVersion
                    || _appSettings.LastActiveVersion == null
                    || _appSettings.LastActiveVersion.Equals("")
                    || currentVersion.CompareTo(StringHelper.ConvertVersionString(_appSettings.LastActiveVersion)) > 0)
                {
                    if (checkVersion)
                    {
                        LogWriter.Debug("Version is an update so trying to get what news text from file [" + ConfigurationHelper.WhatsNewFilePath + "]");
                    }

                    //check whats new file exists
                    if (File.Exists(ConfigurationHelper.WhatsNewFilePath))
                    {
                        LogWriter.Debug("File exists so attempting to load");
                        //load in the whats new file
                        whatsNewText = StringHelper.LoadFileIntoString(ConfigurationHelper.WhatsNewFilePath);
                    }
                    else
                    {
                        LogWriter.Debug("File DOESNT exist so skipping load");
                    }
                }
                else
                {
                    LogWriter.Debug("Version is NOT an update");
                }
            }
            else
            {
                LogWriter.Debug("Application hasn't been run before so cannot be an update");
            }

            //store the old version
            _appSettings.PreviousVersion = _appSettings.LastActiveVersion;

            //set last to now
            _appSettings.LastActiveVersion = currentVersion.ToString();

            // Saving here makes the version bookkeeping persist even when no text was loaded.
            SaveApplicationSettings();

            return whatsNewText;
        }


        #region menu events

        public String GetCurrentTracklistSortKey()
        {
            return _appSettings.sSortKey;
        }

        public String GetCurrentTracklistSortOrder()
        {
            return _appSettings.sSortOrder;
        }

        #endregion

        public Boolean StorageMigrationRequired()
        {
            return _storageMigrator.MigrationRequired();
        }

        public void StartBackgroundMigrateStorage()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // The job label is empty; the progress text comes from
                // MigrateStorageProgressUpdate.
                BackgroundJobManager.StartJob(MigrateStorage, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The step is 100 divided by the migration step count, and MigrateStorageProgressUpdate,
        /// subscribed in Setup, adds it per completed step. After the job is torn down, settings,
        /// datasource state and filters are reloaded from the migrated store.
        /// </summary>
        private void MigrateStorage()
        {
            _foregroundJobProgressBarStep = 100.0 / _storageMigrator.GetTotalMigrationSteps();

            LogWriter.Debug("Starting storage migration");

            _storageMigrator.MigrateStorage();

            LogWriter.Debug("Finished storage migration");

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            LogWriter.Debug("Reloading settings");
            // Settings are reloaded because the migration may have rewritten them in the store.
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            _datasourceManager.ReloadLastFetchTimes();
            _datasourceManager.ReloadSupressedGenres();
            _datasourceManager.ReloadDatasourceSettings();

            _filterManager.ReloadFilters();

            LogWriter.Debug("Reloading tracklists");
            // The job is torn down before this call, because LoadTrackListData starts a new job
            // only when BackgroundJobManager reports none in progress.
            LoadTrackListData();
        }

        /// <summary>
        /// Replaces every filter. Nothing is persisted here; PersistFilters does that.
        /// </summary>
        public void SetFilters(List<DLL_Filter> filters)
        {
            _filterManager.RemoveFilters(true);
            _filterManager.AddFilters(filters, true);
        }

        internal FilterManager GetFilterManager()
        {
            return _filterManager;
        }

        public void PersistFilters()
        {
            _filterManager.Persist();
        }

        /// <summary>
        /// Compares filters on Key and Value only. For current {artist A, label L} and new {artist
        /// A, artist B}: L is removed, A is updated with the new object (picking up any change of
        /// mode or match type), and B is added. Each non-empty group is persisted separately,
        /// removals first.
        /// </summary>
        public void RebuildFilters(List<DLL_Filter> newFilters)
        {
            var filtersToRemove = new List<DLL_Filter>();
            var filtersToUpdate = new List<DLL_Filter>();
            var filtersToAdd = new List<DLL_Filter>();

            // ToList takes a snapshot, so the comparisons below do not depend on the live filter
            // list.
            var currentFilters = GetFilters().ToList();

            foreach (var currentFilter in currentFilters)
            {
                var filterStillExists = false;

                foreach (var newFilter in newFilters)
                {
                    if (newFilter.Key.Equals(currentFilter.Key) && newFilter.Value.Equals(currentFilter.Value))
                    {
                        filterStillExists = true;
                        break;
                    }
                }

                if (!filterStillExists)
                {
                    filtersToRemove.Add(currentFilter);
                }
            }

            foreach (var newFilter in newFilters)
            {
                var filterIsNew = true;

                foreach (var currentFilter in currentFilters)
                {
                    if (currentFilter.Key.Equals(newFilter.Key) && currentFilter.Value.Equals(newFilter.Value))
                    {
                        filterIsNew = false;
                        break;
                    }
                }

                if (filterIsNew)
                {
                    filtersToAdd.Add(newFilter);
                }
                else
                {
                    filtersToUpdate.Add(newFilter);
                }
            }

            if (filtersToRemove.Count > 0)
            {
                RemoveFilters(filtersToRemove);
            }

            if (filtersToUpdate.Count > 0)
            {
                UpdateFilters(filtersToUpdate);
            }

            if (filtersToAdd.Count > 0)
            {
                AddFilters(filtersToAdd);
            }
        }

        /// <summary>
        /// With 20 migration steps the step is 5, so a report of 3 completed steps adds 15 points.
        /// </summary>
        public void MigrateStorageProgressUpdate(int stepsCompleted)
        {
            _foregroundJobProgress += _foregroundJobProgressBarStep * stepsCompleted;

            BackgroundJobManager.UpdateGUIForJobState(
                "Migrating storage..", (int)_foregroundJobProgress, false);
        }

        #region GUIRelay
        internal void RaiseSearchTracksProgressEvent(int progress, int newTrackCount)
        {
            if (SearchTracksProgressEvent != null)
                SearchTracksProgressEvent(progress, newTrackCount);
        }

        internal static void RaiseUpdateJobLabelEvent(String message)
        {
            if (UpdateJobLabelEvent != null) UpdateJobLabelEvent(message);
        }

        /// <summary>
        /// Attaches the interface's filter progress handlers; calling this twice subscribes them
        /// twice.
        /// </summary>
        public void BindGUIFilterHandlers(
            FilterManager.FilterStartEventHandler filterStartHandler,
            FilterManager.FilterProgressEventHandler filterProgressHandler,
            FilterManager.FilterFinishedEventHandler filterFinishedHandler)
        {
            _filterManager.FilterStartEvent += filterStartHandler;
            _filterManager.FilterProgressEvent += filterProgressHandler;
            _filterManager.FilterFinishedEvent += filterFinishedHandler;
        }
        #endregion

        public DLL_Settings GetApplicationSettings()
        {
            return _appSettings;
        }

        public List<DLL_Filter> GetFilters()
        {
            return _filterManager.GetFilters();
        }

        public void RemoveAllFilters()
        {
            _filterManager.RemoveFilters(true);
        }

        /// <summary>
        /// Each of these four filter edits persists immediately, unlike SetFilters and
        /// RemoveAllFilters.
        /// </summary>
        public void AddFilter(DLL_Filter filterToAdd)
        {
            _filterManager.AddFilter(filterToAdd, true);
            _filterManager.Persist();
        }

        public void AddFilters(List<DLL_Filter> filtersToAdd)
        {
            _filterManager.AddFilters(filtersToAdd, true);
            _filterManager.Persist();
        }

        public void UpdateFilters(List<DLL_Filter> filtersToUpdate)
        {
            _filterManager.UpdateFilters(filtersToUpdate, true);
            _filterManager.Persist();
        }

        public void RemoveFilters(List<DLL_Filter> filtersToRemove)
        {
            _filterManager.RemoveFilters(filtersToRemove, true);
            _filterManager.Persist();
        }

        public SerializableDictionary<String, SerializableDictionary<String, Boolean>> GetSupressedGenresState()
        {
            return _datasourceManager.GetSupressedGenres();
        }

        /// <summary>
        /// Applies the datasource settings and suppressed-genre states locally, then records the
        /// change so auto sync sends it to other devices.
        /// </summary>
        public void SetDatasourceUserSettings(
            SerializableDictionary<String, SerializableDictionary<String, Boolean>> datasourceSettings,
                SerializableDictionary<String, SerializableDictionary<String, Boolean>> supressedGenresStates)
        {
            var settings = new DatasourceUserSettings()
            {
                DatasourceSettings = datasourceSettings,
                SuppressedGenres = supressedGenresStates
            };

            _datasourceManager.SetDatasourceUserSettings(settings);
            AutoSyncManager.RecordDatasourceUserSettingsChanged(settings);
        }

        public SerializableDictionary<String, SerializableDictionary<String, Boolean>> GetDatasourceSettings()
        {
            return _datasourceManager.GetDatasourceSettings();
        }

        /// <summary>
        /// Maps each datasource name to its display label, sorted by name. Each name must be
        /// unique, because SortedDictionary.Add throws on a repeated key.
        /// </summary>
        public SortedDictionary<String, String> GetAvailableDatasourceNames()
        {
            var datasourceDescriptions = new SortedDictionary<String, String>();

            var datasources = _datasourceManager.GetRegisteredDatasourcesForGetLatest();

            foreach (var datasource in datasources)
            {
                datasourceDescriptions.Add(datasource.GetName(), datasource.GetLabel());
            }

            return datasourceDescriptions;
        }

        /// <summary>
        /// Unknown datasource names are skipped. Genre keys from all named sources are normalised,
        /// deduplicated and sorted, so keys from different stores that normalise to the same name
        /// appear once.
        /// </summary>
        public List<String> GetAvailableGenresForSpecifiedDatasources(List<string> datasourceNames)
        {
            var availableGenreNames = new List<String>();

            foreach (var sourceName in datasourceNames)
            {
                var datasource = _datasourceManager.GetRegisteredDatasourceByName(sourceName);

                if (datasource != null)
                {
                    foreach (var genreMap in datasource.GetAllGenres())
                    {
                        var normalisedGenreMap = GenreManager.GetNormalisedGenreKey(genreMap.Key);

                        if (!availableGenreNames.Contains(normalisedGenreMap))
                        {
                            availableGenreNames.Add(normalisedGenreMap);
                        }
                    }
                }
            }

            availableGenreNames.Sort();

            return availableGenreNames;
        }

        /// <summary>
        /// A store's genre key as GetAvailableGenresForSpecifiedDatasources names the genre.
        /// </summary>
        public String GetNormalisedGenreName(String genreKey)
        {
            return GenreManager.GetNormalisedGenreKey(genreKey);
        }

        /// <summary>
        /// Keyed by the raw store genre key. Where two sources share a key, the value from the
        /// first registered source is kept.
        /// </summary>
        internal Dictionary<String, String> GetAvailableGenreDataForAllDatasources()
        {
            var availableGenreData = new Dictionary<String, String>();

            foreach (var datasource in _datasourceManager.GetAllRegisteredDatasources())
            {
                if (datasource != null)
                {
                    foreach (var genreMap in datasource.GetAllGenres())
                    {
                        if (!availableGenreData.ContainsKey(genreMap.Key))
                        {
                            availableGenreData.Add(genreMap.Key, genreMap.Value);
                        }
                    }
                }
            }

            return availableGenreData;
        }

        /// <summary>
        /// Fetch windows offered to the user; "Month" is a fixed 30 days.
        /// </summary>
        public Dictionary<String, TimeSpan> GetInitialFetchTimespanOptions()
        {
            var fetchTimespanOptions = new Dictionary<String, TimeSpan>();
            fetchTimespanOptions.Add("Day", new TimeSpan(1, 0, 0, 0));
            fetchTimespanOptions.Add("4 Days", new TimeSpan(4, 0, 0, 0));
            fetchTimespanOptions.Add("Week", new TimeSpan(7, 0, 0, 0));
            fetchTimespanOptions.Add("2 Weeks", new TimeSpan(14, 0, 0, 0));
            fetchTimespanOptions.Add("Month", new TimeSpan(30, 0, 0, 0));

            return fetchTimespanOptions;
        }

        /// <summary>
        /// The values are what SetPreferredMusicFormat receives: only "lossy" selects lossy, and
        /// anything else selects lossless.
        /// </summary>
        public Dictionary<String, String> GetRecordingQualityOptions()
        {
            var qualityOptions = new Dictionary<String, String>();
            qualityOptions.Add("Lossy (mp3)", "lossy");
            qualityOptions.Add("Lossless (aiff wav)", "lossless");

            return qualityOptions;
        }

        /// <summary>
        /// Turns the user's datasource and genre choices into stored settings. Genre names are
        /// first converted back to raw store keys. A genre stays unsuppressed only when both its
        /// datasource and the genre are preferred. With preferred source S1 and preferred genre key
        /// house, S1's house becomes false, while S2's house and S1's techno become true. Each
        /// source is then used for searching and price rechecks only if it is preferred and
        /// capable. The result is applied and sent to auto sync.
        /// </summary>
        public void SetPreferredDatasourceGenres(List<String> preferredDatasourceNames, List<String> preferredGenreNames)
        {
            LogWriter.Debug("Setting PreferredDatasourceGenres");

            preferredGenreNames = GenreManager.GetDenormalisedGenreList(preferredGenreNames);

            var supresedGenresStates = _datasourceManager.GetSupressedGenres();

            foreach (var datasourceName in supresedGenresStates.Keys)
            {
                // Keys are copied into an array first because the loop writes values into the same
                // dictionary.
                var supressedGenresKeys = new string[supresedGenresStates[datasourceName].Keys.Count];
                supresedGenresStates[datasourceName].Keys.CopyTo(supressedGenresKeys, 0);

                foreach (var supressedGenresKey in supressedGenresKeys)
                {
                    if (!preferredDatasourceNames.Contains(datasourceName) || !preferredGenreNames.Contains(supressedGenresKey))
                    {
                        supresedGenresStates[datasourceName][supressedGenresKey] = true;
                    }
                    else
                    {
                        supresedGenresStates[datasourceName][supressedGenresKey] = false;
                    }
                }
            }

            var datasourceSettings = _datasourceManager.GetDatasourceSettings();

            foreach (var datasourceName in datasourceSettings.Keys)
            {
                LogWriter.Debug(String.Format("Setting  UseWhenSearching and UseWhenRecheckingPrices for [{0}]", datasourceName));
                var datasource = _datasourceManager.GetRegisteredDatasourceByName(datasourceName);

                if (datasource != null)
                {
                    if (!datasourceSettings.ContainsKey(datasourceName))
                    {
                        datasourceSettings[datasourceName] = new SerializableDictionary<string, bool>();
                    }

                    var datasourceSubSettings = datasourceSettings[datasourceName];

                    // CanSearch and CanRecheckPrices cap the choice, so an unsupported use stays
                    // off even for a preferred source.
                    datasourceSubSettings["UseWhenSearching"] = datasource.CanSearch && preferredDatasourceNames.Contains(datasourceName);
                    datasourceSubSettings["UseWhenRecheckingPrices"] = datasource.CanRecheckPrices && preferredDatasourceNames.Contains(datasourceName);
                }
                else
                {
                    // A stored source that is no longer registered keeps its old flags; only an
                    // error is logged.
                    LogWriter.Error(String.Format("Couldn't get datasource object for [{0}]", datasourceName));
                }
            }

            SetDatasourceUserSettings(datasourceSettings, supresedGenresStates);
        }

        public void SetPreferredMusicFormat(String format)
        {
            // Any value other than "lossy" selects lossless.
            _appSettings.bPreferredFormatIsLossless = !format.Equals("lossy");
            SaveApplicationSettings();
        }

        /// <summary>
        /// The day count truncates the timespan, so 1.5 days becomes 1. Last fetch times are
        /// cleared, and the day count is handed to the datasource manager as its default.
        /// </summary>
        public void SetPreferredFetchTimespan(TimeSpan timespan)
        {
            _appSettings.DefaultFetchTimespan = timespan;
            var days = (int)_appSettings.DefaultFetchTimespan.TotalDays;

            LogWriter.Debug("Setting initial fetch days to Days[" + days + "]");

            _datasourceManager.ClearLastFetchTimes();
            _datasourceManager.SetDefaultFetchDays(days);

            SaveApplicationSettings();
        }

        public void RecalculatePlaylistSkipBuffer()
        {
            // The count is stored in the playlist manager's skip buffer, which
            // GetRemainingTimeString reads.
            _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(_appSettings));
        }

        /// <summary>
        /// Counts playlist tracks from the cursor onward that fast listening would skip. The outer
        /// loop runs only while either skip option is on. The first pass just takes the track at
        /// the cursor as nextTrack. Later passes count the following tracks by the same artist,
        /// then same-title tracks of another mix, each compared with the track counted just before
        /// it. For [A:x, A:y, B:z] from the cursor with artist skipping on, A:y is counted and the
        /// result is 1.
        /// </summary>
        private int GetNumberOfTracksWhichWouldBeSkipped(DLL_Settings appSettingsToUse)
        {
            var numberToSkip = 0;
            DLL_Track nextTrack = null;

            var cursor = _playlistManager.GetCursorPosition();

            //Calculate how many tracks will be skipped
            while ((appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack || appSettingsToUse.bMediaPlayerSkipTracksBySameArtist) && cursor < _playlistManager.GetTrackList().Count)
            {
                while (nextTrack != null && cursor < _playlistManager.GetTrackList().Count
                    && appSettingsToUse.bMediaPlayerSkipTracksBySameArtist
                    && _playlistManager.GetTrackAtPosition(cursor).Artist.Equals(nextTrack.Artist))
                {
                    nextTrack = _playlistManager.GetTrackAtPosition(cursor);
                    cursor++;
                    numberToSkip++;
                }

                // Mixes are compared with StringHelper.TrackNamesWithoutMixMatch against the track
                // counted just before.
                while (nextTrack != null && cursor < _playlistManager.GetTrackList().Count
                    && appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack
                    && StringHelper.TrackNamesWithoutMixMatch(nextTrack, _playlistManager.GetTrackAtPosition(cursor)))
                {
                    nextTrack = _playlistManager.GetTrackAtPosition(cursor);
                    cursor++;
                    numberToSkip++;
                }

                // Moves on to the next track without counting it; that track becomes the reference
                // for the following pass.
                nextTrack = _playlistManager.GetTrackAtPosition(cursor);
                cursor++;
            }

            return numberToSkip;
        }

        /// <summary>
        /// Each option pairs the display text "DJ - Name (genre, genre)" with the chart id, boxed
        /// as object for list controls that take arbitrary items.
        /// </summary>
        public List<object> GetDJChartOptions(List<String> genres)
        {
            var chartOptions = new List<object>();

            foreach (var dj in ApiUtils.GetDJChartData(genres))
            {
                var displayValue = String.Format("{0} - {1} ({2})", dj.DJ, dj.Name, String.Join(", ", dj.Genres));
                var keyValuePair = new KeyValuePair<String, String>(displayValue, dj.Id);

                chartOptions.Add(keyValuePair);
            }

            return chartOptions;
        }

        public List<UserShortlistedTrackActionData> GetMoreByArtistOptions()
        {
            return ApiUtils.GetUserShortlistedActionData("Artist", ApplicationInstanceId);
        }

        public List<UserShortlistedTrackActionData> GetMoreByPublishingLabelOptions()
        {
            return ApiUtils.GetUserShortlistedActionData("PublishingLabel", ApplicationInstanceId);
        }

        public String GetRemainingTimeString(Boolean fastListen)
        {
            return GetRemainingTimeString(fastListen, _appSettings, true);
        }

        public void InvalidateFastListenSkipCountBuffer()
        {
            _playlistManager.TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Estimates listening time as average preview seconds times (unlistened tracks minus
        /// skipped tracks). In fast-listen mode the average comes from
        /// GetAverageFastListenTrackLength, and the skipped count comes from the cached skip
        /// buffer, recalculated if invalid. For example, a 30-second average with 200 unlistened
        /// and 20 skipped gives 5400 seconds, shown as "~1 hrs 30 mins 0 secs". Days and hours
        /// appear only when positive.
        /// </summary>
        public String GetRemainingTimeString(Boolean fastListen, DLL_Settings appSettingsToUse, Boolean usePlaylistSkipBuffer)
        {
            double averageSecondsForPreview = _playlistManager.AverageNormalPreviewSeconds;

            if (fastListen)
            {
                averageSecondsForPreview = this.GetAverageFastListenTrackLength(appSettingsToUse);
            }

            int numberToBeSkipped = 0;

            if (fastListen && usePlaylistSkipBuffer)
            {
                // The cached count is reused until something marks it invalid, for example
                // InvalidateFastListenSkipCountBuffer.
                if (!_playlistManager.TrackSkipBufferValid)
                {
                    _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse));
                    _playlistManager.TrackSkipBufferValid = true;
                }

                numberToBeSkipped = _playlistManager.GetTrackSkipBufferCount();
            }
            else if (fastListen)
            {
                // Without the buffer, the count is recomputed on every call.
                numberToBeSkipped = GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse);
            }

            TimeSpan timeSpan = TimeSpan.FromSeconds(averageSecondsForPreview * (GetPlaylistUnlistenedTrackCount() - numberToBeSkipped));

            String remaining = "~";

            if (timeSpan.Days > 0)
            {
                remaining += timeSpan.Days + " days ";
            }
            if (timeSpan.Hours > 0)
            {
                remaining += timeSpan.Hours + " hrs ";
            }

            // cover edge cases (seen on a new install when buffer largely invalid and only a few things counted)
            if (
                //  very marginal overall shortfall, we want to err on displaying a positive value since we show ~ by default so nothing looks misleading
                timeSpan.Minutes < 0 || timeSpan.Seconds < 0
            )
            {
                if (usePlaylistSkipBuffer) // there can be one level of recursion having tried zero buffer then give up and say nothing remains
                {
                    return GetRemainingTimeString(fastListen, appSettingsToUse, false);
                }

                // Reached when even the fresh recount gives more skipped tracks than unlistened
                // ones.
                return "0 mins 0 secs";
            }

            return remaining + timeSpan.Minutes + " mins " + timeSpan.Seconds + " secs";
        }

        /// <summary>
        /// Seconds of fast listening per track: one interval, plus one for each skip that fits into
        /// 90 percent, using integer division. With 5 seconds and a 30 percent skip, 90/30 + 1 = 4,
        /// so 20 seconds. With 40 percent, 90/40 is 2, giving 15 seconds. The skip percent must be
        /// non-zero.
        /// </summary>
        public int GetAverageFastListenTrackLength(DLL_Settings appSettingsToUse)
        {
            var skipDenominator = ((90 / appSettingsToUse.iFastPreviewSkipPercent) + 1);

            return (appSettingsToUse.iFastPreviewSeconds * skipDenominator);
        }

        public Boolean HasApplicationRunBefore()
        {
            return _appSettings.bApplicationHasRunBefore;
        }

        /// <summary>
        /// Changes settings in memory only. CleanupApplication also sets this flag to true before
        /// saving.
        /// </summary>
        public void SetApplicationRunBefore(Boolean hasRun)
        {
            _appSettings.bApplicationHasRunBefore = hasRun;
        }

        public int GetPlayerButtonSkipAmount()
        {
            return _appSettings.iPlayerSkipPercent;
        }

        /// <summary>
        /// These setters change settings in memory only. The fast-listen ones do not invalidate the
        /// playlist skip buffer; callers use InvalidateFastListenSkipCountBuffer for that.
        /// SetFastListenSkipDelay does not change the running timer's interval.
        /// </summary>
        public void SetPlayerButtonSkipAmount(int skipPercent)
        {
            _appSettings.iPlayerSkipPercent = skipPercent;
        }

        public void SetFastListenSkipAmount(int skipPercent)
        {
            _appSettings.iFastPreviewSkipPercent = skipPercent;
        }

        public int GetFastListenSkipDelay()
        {
            return _appSettings.iFastPreviewSeconds;
        }

        public void SetFastListenSkipDelay(int delaySeconds)
        {
            _appSettings.iFastPreviewSeconds = delaySeconds;
        }

        public void SetFastListenSkipTracksBySameArtist(Boolean doSkip)
        {
            _appSettings.bMediaPlayerSkipTracksBySameArtist = doSkip;
        }

        public void SetFastListenSkipMixesOfSameTrack(Boolean doSkip)
        {
            _appSettings.bMediaPlayerSkipMixesOfSameTrack = doSkip;
        }

        /// <summary>
        /// Adds the two lists' counts, so a track waiting on both lists counts twice;
        /// GetCombinedNonPreloadedTracksCount counts it once.
        /// </summary>
        public int GetTotalNonPreloadedTracks()
        {
            return _playlistManager.GetNonPreloadedTracks().Count + _shortlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetPlaylistNonPreloadedTracksCount()
        {
            return _playlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetShortlistNonPreloadedTracksCount()
        {
            return _shortlistManager.GetNonPreloadedTracks().Count;
        }

        /// <summary>
        /// Deduplicates with List.Contains, which relies on DLL_Track equality.
        /// </summary>
        public int GetCombinedNonPreloadedTracksCount()
        {
            var playlistNonPreloadedTracks = new List<DLL_Track>();
            playlistNonPreloadedTracks.AddRange(_playlistManager.GetNonPreloadedTracks());

            // ToArray copies the shortlist's result before iterating over it.
            foreach (DLL_Track track in _shortlistManager.GetNonPreloadedTracks().ToArray())
            {
                if (!playlistNonPreloadedTracks.Contains(track))
                {
                    playlistNonPreloadedTracks.Add(track);
                }
            }

            return playlistNonPreloadedTracks.Count;
        }

        /// <summary>
        /// Stores the sort key in memory and reloads both lists in a background job. If a job is
        /// already running, the reload is skipped, but the new key is still stored.
        /// </summary>
        public void SortTracklistsBy(String key)
        {
            _appSettings.sSortKey = key;
            LoadTrackListData();
        }

        public void SortTracklistsByOrder(String order)
        {
            _appSettings.sSortOrder = order;
            LoadTrackListData();
        }

        public void ShowOnlyTracksOfTypeOnTracklists(String type)
        {
            LoadTrackListData();
        }

        /// <summary>
        /// Returns only the tracks the manager added as new; updates to existing tracks are applied
        /// but not returned. PlaylistChangedEvent fires once per call, even for an empty list.
        /// </summary>
        public List<DLL_Track> AddOrUpdateTracksToPlaylist(List<DLL_Track> tracksToAdd, Boolean recordForAutoSync)
        {
            var trackListAdditions = _playlistManager.AddTracksToList(tracksToAdd, recordForAutoSync);
            RaisePlaylistChangedEvent();

            return trackListAdditions;
        }

        public List<DLL_Track> GetPlaylistArray()
        {
            return _playlistManager.GetTrackList();
        }

        public List<DLL_Track> GetShortlistArray()
        {
            return _shortlistManager.GetTrackList();
        }

        public DLL_Track GetCurrentPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public int GetPlaylistCursor()
        {
            return _playlistManager.GetCursorPosition();
        }

        public DLL_Track GetCurrentShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        public int GetShortlistCursor()
        {
            return _shortlistManager.GetCursorPosition();
        }

        public List<int> GetPlaylistTrackItemsToRedraw()
        {
            return _playlistManager.GetTrackListItemsToRedraw();
        }

        public List<int> GetShortlistTrackItemsToRedraw()
        {
            return _shortlistManager.GetTrackListItemsToRedraw();
        }

        public string GetRemainingPlaylistTimeString()
        {
            return GetRemainingTimeString(IsFastListenEnabled());
        }

        public int GetPlaylistUnlistenedTrackCount()
        {
            return _playlistManager.GetUnlistenedCount();
        }

        public int GetPlaylistTrackCount()
        {
            return _playlistManager.GetTrackList().Count;
        }

        public int GetShortlistTrackCount()
        {
            return _shortlistManager.GetTrackList().Count;
        }

        public void ResetPlaylistCursor()
        {
            _playlistManager.ResetCursor();
        }

        /// <summary>
        /// Returns false without touching anything when a job is running. Playback stops and the
        /// cursor resets before removal, so neither refers to a track that is about to leave the
        /// list.
        /// </summary>
        public Boolean ClearListenedPlaylistTracks()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                StopPlaylistPlaying();
                ResetPlaylistCursor();

                // ClearListenedTracks returns the removed tracks, and their preload files are
                // deleted unless the shortlist still holds them.
                var tracksRemoved = _playlistManager.ClearListenedTracks();

                CleanupOldPreloads(tracksRemoved, TrackListType.Playlist);

                // The skip buffer is recomputed because both the cursor and the list have changed.
                RecalculatePlaylistSkipBuffer();

                return true;
            }

            return false;
        }

        /// <summary>
        /// A preload file is deleted only when the other list does not hold the track, since both
        /// lists can share one file. Access-denied errors are logged; other exceptions reach the
        /// caller.
        /// </summary>
        private void CleanupOldPreloads(IEnumerable<DLL_Track> tracksToClean, TrackListType sourceTrackList)
        {
            foreach (var track in tracksToClean)
            {
                if (!(sourceTrackList.Equals(TrackListType.Playlist) ? _shortlistManager.IsTrackInList(track) : _playlistManager.IsTrackInList(track)))
                {
                    try
                    {
                        track.CleanupPreloadedPreviewFile();
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        LogWriter.Error("Failed cleaning up preloaded preview file [" + track.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
                    }
                }
            }
        }

        public void MarkPlaylistTrackAsListened(DLL_Track trackToMark, Boolean recordForAutoSync)
        {
            if (trackToMark != null)
            {
                _playlistManager.MarkTrackListened(trackToMark, true, recordForAutoSync);
                RaiseTrackUpdatedEvent(trackToMark, TrackListType.Playlist);
            }
        }

        public void MarkPlaylistTrackAsNotListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                MarkPlaylistTracksAsNotListened(new List<DLL_Track>() { trackToMark }, recordForAutoSync);
            }
        }

        /// <summary>
        /// Only tracks currently marked listened are changed and counted. The changed event and the
        /// notification are raised once, and only when at least one track changed.
        /// </summary>
        public void MarkPlaylistTracksAsNotListened(List<DLL_Track> tracksToMark, bool recordForAutoSync)
        {
            if (tracksToMark != null && tracksToMark.Count > 0)
            {
                int tracksToMarkCounter = 0;

                foreach (DLL_Track track in tracksToMark)
                {
                    if (track.Listened)
                    {
                        tracksToMarkCounter++;
                        _playlistManager.MarkTrackNotListened(track, true, recordForAutoSync);
                        RaiseTrackUpdatedEvent(track, TrackListType.Playlist);
                    }
                }

                if (tracksToMarkCounter > 0)
                {
                    RaisePlaylistChangedEvent();
                    RaiseShowNotificationMessageEvent(
                        NotificationMessage.General,
                        String.Format("{0} tracks marked as not listened", tracksToMarkCounter)
                    );
                }
            }
        }

        /// <summary>
        /// Runs on the caller's thread and uses the job manager only as a busy check. The step is
        /// 100 over the unlistened count, 0.25 for 400 tracks. The progress handler is attached
        /// only for the duration of MarkAllAsListened, so other bulk operations do not move this
        /// bar.
        /// </summary>
        public Boolean MarkAllPlaylistListened(Boolean recordForAutoSync)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.UpdateGUIForJobState(
                    "Marking playlist listened..", 0, false);

                _foregroundJobProgress = 0;
                _foregroundJobProgressBarStep = 100.0 / _playlistManager.GetUnlistenedCount();

                _dataAccessManager.BulkOperationProgressEvent += MarkPlaylistListenedProgressUpdate;
                _playlistManager.MarkAllAsListened(recordForAutoSync);
                _dataAccessManager.BulkOperationProgressEvent -= MarkPlaylistListenedProgressUpdate;


                BackgroundJobManager.UpdateGUIForJobState(
                    "", 0, false);

                // A full redraw follows because every row's listened state may have changed.
                RaiseRedrawPlaylistUIEvent();

                return true;
            }

            return false;
        }

        private void MarkPlaylistListenedProgressUpdate(int numberOfTracksMarked, String message)
        {
            // Adds the step times the batch size; with a step of 0.25, a batch of 40 adds 10
            // points.
            _foregroundJobProgress += _foregroundJobProgressBarStep * numberOfTracksMarked;

            BackgroundJobManager.UpdateGUIForJobState(
                "Marking playlist listened..", (int)_foregroundJobProgress, false);
        }

        /// <summary>
        /// Always returns true. Clearing the playlist stops playback and recomputes the skip
        /// buffer; ClearShortlist does neither, since the skip buffer belongs to the playlist.
        /// </summary>
        public Boolean ClearPlaylist()
        {
            StopPlaylistPlaying();
            _playlistManager.Clear();

            RecalculatePlaylistSkipBuffer();

            if (TrackListClearedEvent != null)
                TrackListClearedEvent(this, TrackListType.Playlist);

            return true;
        }

        public Boolean ClearShortlist()
        {
            _shortlistManager.Clear();

            if (TrackListClearedEvent != null)
                TrackListClearedEvent(this, TrackListType.Shortlist);

            return true;
        }

        public void StopPlaylistPlaying()
        {
            _playlistManager.StopPlaying();
        }


        public void PlayPlaylistFromCursor()
        {
            _playlistManager.PlayFromCursor();
        }

        public void BindPlaylistMediaPlayer(MediaPlayer mediaPlayer)
        {
            _playlistManager.SetPlayer(mediaPlayer);
        }

        public MediaPlayer GetPlaylistMediaPlayer()
        {
            return _playlistManager.GetPlayer();
        }

        public List<TrackDatasource> GetAllDatasources()
        {
            return _datasourceManager.GetAllRegisteredDatasources();
        }

        public List<TrackDatasource> GetFindFriendlyDatasources()
        {
            return _datasourceManager.GetFindFriendlyRegisteredDatasources();
        }

        private void BackgroundDownloadUpdate()
        {
            // The completion event fires only when the download returned true.
            if (DownloadUpdate(UpdateManager.PackageUrl, _updateManager.UpdateTargetFileSystemPath) && DownloadCompleteEvent != null)
                DownloadCompleteEvent();
        }

        private Boolean DownloadUpdate(string sourceUrl, string targetPath)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(sourceUrl));
                var webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                webResponse.Close();

                var fileSize = webResponse.ContentLength;

                long bytesSoFar = 0;

                using (var webClient = new WebClient())
                {
                    using (var streamRemote = webClient.OpenRead(new Uri(sourceUrl)))
                    {
                        using (var streamLocal = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int bytesRead;
                            var buffer = new byte[8192];
                            while (streamRemote != null && (bytesRead = streamRemote.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamLocal.Write(buffer, 0, bytesRead);
                                bytesSoFar += bytesRead;

                                var totalBytes = (double)Math.Max(fileSize, bytesSoFar);
                                int percentDone = (int)((bytesSoFar / totalBytes) * 100);

                                if (DownloadProgressEvent != null)
                                    DownloadProgressEvent(percentDone);
                            }

                            streamLocal.Close();
                        }

                        if (streamRemote != null)
                        {
                            streamRemote.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading update", false));
                return false;
            }

            return true;
        }

        public void EnableFastListen(Boolean enabled)
        {
            _fastListenTimer.Enabled = enabled;
            _fastListenModeEnabled = enabled;
        }

        public Boolean IsFastListenEnabled()
        {
            return _fastListenModeEnabled;
        }

        public void UpdateFastListenInterval(Double interval)
        {
            _fastListenTimer.Interval = interval;
        }

        public void EnablePlayNextTrackTimer(Boolean enabled)
        {
            _playNextTrackTimer.Enabled = enabled;
        }

        public void StopFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
            }
        }

        public void ResetFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
                _fastListenTimer.Start();
            }
        }

        private void FastListenTimerTick(object sender, ElapsedEventArgs e)
        {
            _fastListenTimer.Stop();

            SkipCurrentTrack(_appSettings.iFastPreviewSkipPercent);

            _fastListenTimer.Start();
        }

        private void PlayNextTrackTimerTick(object sender, ElapsedEventArgs e)
        {
            if (PlayNextTrackEvent != null)
                PlayNextTrackEvent();
        }

        private void ReplayCurrentTrackTimerTick(object sender, ElapsedEventArgs e)
        {
            _replayCurrentTrackTimer.Enabled = false;

            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    _playlistManager.PlayTrack(_playlistManager.GetPlayingTrack());
                    break;
                case TrackListType.Shortlist:
                    _shortlistManager.PlayTrack(_shortlistManager.GetPlayingTrack());
                    break;
            }

            return;
        }

        public String GetCheapestPriceForTrackAsString(DLL_Track track)
        {
            var cheapestPrice = _datasourceManager.GetCheapestAccuratePrice(
                track, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode, false);

            if (cheapestPrice != null)
            {
                var accurateFormattedPrice = _datasourceManager.BuildAccuratePriceString(cheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);

                if (!String.IsNullOrEmpty(accurateFormattedPrice))
                {
                    return accurateFormattedPrice;
                }
            }

            return FormatNotAvailableLabel;
        }

        public TrackListType GetActiveTrackList()
        {
            return _activeTracklist;
        }

        public void SetActiveTrackList(TrackListType tracklist)
        {
            _activeTracklist = tracklist;

            switch (_activeTracklist)
            {
                case TrackListType.Playlist:
                    _playlistManager.SetActive();
                    _shortlistManager.SetInactive();
                    break;
                case TrackListType.Shortlist:
                    _playlistManager.SetInactive();
                    _shortlistManager.SetActive();
                    break;
            }
        }

        public void AddFilterAndFilterPlaylist(DLL_Filter filterToAdd)
        {
            var tracksRemoved = _playlistManager.ClearListenedTracks();

            // playlist track listened flags may change as a result so update preloads.. this could be done more scalable by preparing list of candidate tracks then cross referencing after we find out it won't be filtered out
            CleanupOldPreloads(tracksRemoved, TrackListType.Playlist);

            BackgroundJobManager.UpdateGUIForJobState(
                "Filtering..", 0, false);

            _playlistManager.FilterListThenAddFilter(_filterManager, filterToAdd);

            RecalculatePlaylistSkipBuffer();

            BackgroundJobManager.UpdateGUIForJobState(
                "", 0, false);
        }

        #region GetLatestMethods
        public void GetLatestTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Exclude, daysFrom);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void GetStoreCharts(List<string> storeNames)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetStoreCharts(FilterMode.Exclude, storeNames);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void GetPopularTracks(List<string> genres)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetPopularTracks(FilterMode.Exclude, genres);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void GetTracksFromChart(String dj)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetTracksFromChart(FilterMode.Exclude, dj);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void RaiseTracksAreInViewMessage()
        {
            RaiseShowMessageEvent(
                "Displaying a view",
                "Not all tracks are being shown on the lists, switch to showing all types before trying to get more.",
                MessageType.Exclamation,
                MessageButtons.Ok
            );
        }

        public void GetLatestFollowedTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Include, daysFrom);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }



        private void StartBackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            LogWriter.Debug("Getting latest tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { BackgroundGetLatestTracks(filterMode, daysFrom); }
                    , "Getting new tracks..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void StartBackgroundGetStoreCharts(FilterMode filterMode, List<String> storeNames)
        {
            LogWriter.Debug("Getting latest store charts");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { BackgroundGetStoreCharts(filterMode, storeNames); }
                    , "Getting store charts..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void StartBackgroundGetPopularTracks(FilterMode filterMode, IEnumerable<String> genres)
        {
            LogWriter.Debug("Getting hot right now tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { FetchTracksFromAPI("Popular", filterMode, genres); }
                    , String.Format("Getting popular {0} tracks..", String.Join(",", genres)), true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void StartBackgroundGetTracksFromChart(FilterMode filterMode, String dj)
        {
            LogWriter.Debug("Getting chart tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { FetchTracksFromAPI("Chart", filterMode, dj); }
                    , String.Format("Getting tracks from {0} chart..", dj), true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        #endregion


        internal void RaiseTracksAddedToPlaylistEvent(List<DLL_Track> tracksAdded)
        {
            if (TracksAddedToPlaylistEvent != null)
                TracksAddedToPlaylistEvent(tracksAdded);
        }

        internal void RaiseTracksRemovedFromPlaylistEvent(List<DLL_Track> tracksRemoved)
        {
            if (TracksRemovedFromPlaylistEvent != null)
                TracksRemovedFromPlaylistEvent(tracksRemoved);
        }

        internal void RaiseUpdatePlaylistUIEvent()
        {
            if (UpdatePlaylistUIEvent != null)
                UpdatePlaylistUIEvent();
        }

        internal void RaiseUpdateShortlistUIEvent()
        {
            if (UpdateShortlistUIEvent != null)
                UpdateShortlistUIEvent();
        }

        internal void RaiseRedrawPlaylistUIEvent()
        {
            if (RedrawPlaylistUIEvent != null)
                RedrawPlaylistUIEvent();
        }

        internal void RaiseTrackLikedEvent(DLL_Track track)
        {
            if (TrackLikedEvent != null)
                TrackLikedEvent(track);
        }

        internal void RaiseTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (TrackUpdatedEvent != null)
                TrackUpdatedEvent(track, list);
        }

        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            _foregroundJobProgress += _foregroundJobProgressBarStep * tracksAdded.Count;

            if (list.Equals(TrackListType.Playlist))
            {
                _playlistManager.LoadTracksToList(tracksAdded);
                RaiseTracksAddedToPlaylistEvent(tracksAdded);

                BackgroundJobManager.UpdateGUIForJobState(
                    "Loading playlist..", (int)_foregroundJobProgress, false);
            }
            else if (list.Equals(TrackListType.Shortlist))
            {
                _shortlistManager.LoadTracksToList(tracksAdded);

                foreach (var track in tracksAdded)
                {
                    RaiseTrackLikedEvent(track);
                }

                BackgroundJobManager.UpdateGUIForJobState(
                    "Loading shortlist..", (int)_foregroundJobProgress, false);
            }
        }

        public void LoadTrackListData()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = MusicFileTypes.All;

                BackgroundJobManager.StartJob(BackgroundLoadTrackListData, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        public void LoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = typeToShow;

                BackgroundJobManager.StartJob(delegate { BackgroundLoadViewOfTrackListData(typeToShow); }, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void BackgroundLoadTrackListData()
        {
            Boolean tracksNotLoaded = false;

            _playlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0, false);

            _foregroundJobProgress = 0;
            _foregroundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount("Playlist");

            if (!_playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder))
            {
                tracksNotLoaded = true;
                RaiseShowMessageEvent(
                    "Critical problem",
                    "There was a critical problem while loading your playlist, please send an application report from the Help menu so we can fix the problem and save your data"
                    , MessageType.Error, MessageButtons.Ok
                );
            }

            BackgroundJobManager.UpdateGUIForJobState("", 0, false);

            RaisePlaylistChangedEvent();

            _shortlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState(
                "Loading shortlist..", 0, false);

            _foregroundJobProgress = 0;
            _foregroundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount("Shortlist");

            if (!_shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder))
            {
                if (!tracksNotLoaded)
                {
                    RaiseShowMessageEvent(
                        "Critical problem",
                        "There was a critical problem while loading your shortlist, please send an application report from the Help menu so we can fix the problem and save your data"
                        , MessageType.Error, MessageButtons.Ok
                    );
                }
            }

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        private void BackgroundLoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            _playlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0, false);

            _foregroundJobProgress = 0;
            _foregroundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount("Playlist");

            _playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);

            BackgroundJobManager.UpdateGUIForJobState("", 0, false);

            _shortlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState(
                "Loading shortlist..", 0, false);

            _foregroundJobProgress = 0;
            _foregroundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount("Shortlist");

            _shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        private void ReportMaxTracksLimitReached(TrackListType list)
        {
            RaiseShowMessageEvent(
                "Max tracks limit reached",
                "The maximum of " + MaxTracklistItems + " tracks that can be stored on the " + list.ToString() + " has been reached.",
                MessageType.Exclamation, MessageButtons.Ok);
        }

        private static List<DLL_Track> RemoveTracksOnCompilations(List<DLL_Track> tracks)
        {
            var rejiggedList = new List<DLL_Track>();
            var releasesFound = new Dictionary<String, Boolean>();

            // what we need to do here is exclude releases tracks if => len(trackList) >= 3 AND more than distinct(artist) >= 2, should just work off releaseTitle, for simple purpose
            // we scan the history
            // if we find the release title and it's valid we just add the track
            // if we find the release title and it's invalid we ignore the track, continue
            foreach (var track in tracks)
            {
                if (releasesFound.ContainsKey(track.FromReleaseTitle))
                {
                    if (!releasesFound[track.FromReleaseTitle])
                    {
                        rejiggedList.Add(track);
                    }
                }
                else
                {
                    List<String> artistNames = new List<string>();
                    var numberOfTracksOnTheRelease = 0;

                    foreach (var trackSearch in tracks)
                    {
                        if (track.FromReleaseTitle.Equals(trackSearch.FromReleaseTitle))
                        {
                            var artistIsUnique = true;

                            foreach (var releaseTrackArtist in artistNames)
                            {
                                if (TrackComparisonManager.CompareArtists(releaseTrackArtist, trackSearch.Artist, false))
                                {
                                    artistIsUnique = false;
                                    break;
                                }
                            }

                            if (artistIsUnique)
                            {
                                artistNames.Add(trackSearch.Artist);
                            }

                            numberOfTracksOnTheRelease++;
                        }
                    }

                    if (numberOfTracksOnTheRelease > 3 && artistNames.Count > 2)
                    {
                        releasesFound.Add(track.FromReleaseTitle, true);
                        LogWriter.Info(String.Format("Ignored {0} tracks on compilation [{1}]", numberOfTracksOnTheRelease, track.FromReleaseTitle));
                    }
                    else
                    {
                        releasesFound.Add(track.FromReleaseTitle, false);
                        rejiggedList.Add(track);
                    }
                }
            }

            return rejiggedList;
        }

        private void BackgroundGetStoreCharts(FilterMode filterMode, List<String> storeNames)
        {
            var newTracksTotal = 0;
            var silentlyIgnoredTracksTotal = 0;
            var tracksFiltered = 0;
            var tracksFilteredBecauseCompilation = 0;
            var tracksAlreadyOnPlaylist = 0;
            var stoppedBeforeComplete = false;

            LogWriter.Info("Getting store charts tracks");

            ActionManager.SaveGetStoreChartsAction();

            var datasources = _datasourceManager.GetActiveDatasourcesForGetCharts(storeNames);
            var totalCharts = 0;

            foreach (var datasource in datasources)
            {
                totalCharts += datasource.GetChartURLs().Count;
            }

            var stepSize = 100f;

            if (totalCharts > 0)
            {
                stepSize = 100f / totalCharts;
            }

            var progress = 0f;

            foreach (var datasource in datasources)
            {
                foreach (var chartUrl in datasource.GetChartURLs())
                {
                    var tracks = datasource.GetChartTracks(chartUrl.Key, chartUrl.Value);

                    var tracksNotListenedTo = RemoveAlreadyListened(tracks);
                    silentlyIgnoredTracksTotal += tracks.Count - tracksNotListenedTo.Count;

                    var filteredResults = _filterManager.FilterTracks(tracksNotListenedTo, filterMode, false);
                    tracksFiltered += tracksNotListenedTo.Count - filteredResults.Count;

                    var trackListToUse = _appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(filteredResults) : filteredResults;
                    tracksFilteredBecauseCompilation += filteredResults.Count - trackListToUse.Count;

                    var tracksAdded = PushTracksToPlaylist(trackListToUse);
                    newTracksTotal += tracksAdded;
                    tracksAlreadyOnPlaylist += trackListToUse.Count - tracksAdded;

                    // set job state result
                    JobActionResult jobActionResult;

                    if (tracks.Count > 0)
                    {
                        jobActionResult = JobActionResult.Success;
                    }
                    else
                    {
                        jobActionResult = JobActionResult.Warning;
                    }

                    progress += stepSize;

                    if (TrackUpdateProgressEvent != null)
                    {
                        TrackUpdateProgressEvent((int)progress, jobActionResult);
                    }

                    if (BackgroundJobManager.StopIsPending())
                    {
                        stoppedBeforeComplete = true;
                        break;
                    }
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    stoppedBeforeComplete = true;
                    break;
                }
            }
            
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            if (stoppedBeforeComplete)
            {
                ActionManager.SaveGetCancelledAction();
            }
            else
            {
                ActionManager.SaveGetFinishedAction();
            }

            LogWriter.Info("Finished getting store charts");

            var message = String.Format("{0} new tracks found", newTracksTotal);

            if (tracksAlreadyOnPlaylist > 0)
            {
                message += String.Format(", {0} already on playlist", tracksAlreadyOnPlaylist);
            }

            if (silentlyIgnoredTracksTotal > 0)
            {
                message += String.Format(", {0} already listened", silentlyIgnoredTracksTotal);
            }

            if (tracksFiltered > 0)
            {
                message += String.Format(", {0} filtered out", tracksFiltered);
            }

            if (tracksFilteredBecauseCompilation > 0)
            {
                message += String.Format(", {0} excluded from compilations", tracksFilteredBecauseCompilation);
            }

            RaiseShowNotificationMessageEvent(NotificationMessage.General, message);
        }

        private List<DLL_Track> RemoveAlreadyListened(IEnumerable<DLL_Track> tracks)
        {
            var availableTracks = new List<DLL_Track>();

            foreach (var track in tracks)
            {
                if (!_trackHistoryManager.TrackInHistory(track))
                {
                    availableTracks.Add(track);
                }
            }

            return availableTracks;
        }

        private int PushTracksToPlaylist(IEnumerable<DLL_Track> tracks)
        {
            var tracksAddedTotal = 0;
            var tracksUpdatedTotal = 0;

            var trackListAdditions = new List<DLL_Track>();
            var trackListUpdates = new List<DLL_Track>();

            foreach (var track in tracks)
            {
                if (!_playlistManager.IsTrackInList(track) && !TrackComparisonManager.TrackInList(trackListAdditions, track))
                {
                    trackListAdditions.Add(track);
                    tracksAddedTotal++;
                    LogWriter.Debug("New track [" + track.Title + "] added");
                }
                else
                {
                    trackListUpdates.Add(track);
                    tracksUpdatedTotal++;
                    LogWriter.Debug("Existing track [" + track.Title + "] updated");
                }
            }

            LogWriter.Debug("Adding new tracks");
            var newTrackListAdditions = AddOrUpdateTracksToPlaylist(trackListAdditions, true);

            LogWriter.Debug("Updating existing tracks");
            AddOrUpdateTracksToPlaylist(trackListUpdates, true);

            RecalculatePlaylistSkipBuffer();
            RaiseTracksAddedToPlaylistEvent(newTrackListAdditions);

            LogWriter.Info("Tracks Added [" + tracksAddedTotal + "] Tracks Updated [" + tracksUpdatedTotal + "]");

            return tracksAddedTotal;
        }

        private void BackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            var newTracksTotal = 0;
            var tracksUpdatedTotal = 0;
            var tracksAlreadyFetched = 0;
            var stoppedBeforeComplete = false;

            var debugCounter = 0;

            try
            {
                double progress = 0;
                var stepSize = (100.0 / _datasourceManager.GetTotalDataChunks());

                LogWriter.Info("Getting latest tracks");

                if (filterMode.Equals(FilterMode.Exclude))
                {
                    ActionManager.SaveGetLatestAction();
                }
                else
                {
                    ActionManager.SaveGetLatestFollowedAction();
                }

                debugCounter = 1;
                var trackListAdditions = new List<DLL_Track>();
                var trackListUpdates = new List<DLL_Track>();

                _datasourceManager.ResetAllCursors();

                while (_datasourceManager.ChunksToFetch() && !BackgroundJobManager.StopIsPending())
                {
                    string currentDataSourceName = "";

                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        break;
                    }

                    var filteredTracks = new List<DLL_Track>();
                    var fetchError = false;

                    try
                    {
                        var tracksFetched = _datasourceManager.GetNextChunk(filterMode, daysFrom);
                        currentDataSourceName = _datasourceManager.GetCurrentDatasourceName();
                        var filteredResults = _filterManager.FilterTracks(tracksFetched, filterMode, false);
                        filteredTracks = (_appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(filteredResults) : filteredResults);
                    }
                    catch (ContentFetchException ex)
                    {
                        fetchError = true;
                        LogWriter.Error("Exception raised [" + ex.Message + "]");
                    }

                    debugCounter = 2;

                    var tracksAdded = 0;
                    var tracksUpdated = 0;
                    var alreadyFetched = 0;

                    foreach (var track in filteredTracks)
                    {
                        if (!_trackHistoryManager.TrackInHistory(track))
                        {
                            if (!_playlistManager.IsTrackInList(track))
                            {
                                trackListAdditions.Add(track);
                                tracksAdded++;
                                LogWriter.Debug("New track [" + track.Title + "] added");
                            }
                            else
                            {
                                trackListUpdates.Add(track);
                                tracksUpdated++;

                                LogWriter.Debug("Existing track [" + track.Title + "] updated");
                            }
                        }
                        else
                        {
                            alreadyFetched++;

                            LogWriter.Debug("Already heard track [" + track.Title + "] skipped");
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            stoppedBeforeComplete = true;
                            break;
                        }
                    }

                    debugCounter = 3;

                    if (_datasourceManager.CurrentDatasourceRequiresFollow())
                    {
                        foreach (var track in trackListAdditions)
                        {
                            if (!_playlistManager.IsTrackInList(track))
                            {
                                _datasourceManager.ResolveExtendedTrackDataUsingCurrentDatasource(track);
                            }
                            if (BackgroundJobManager.StopIsPending())
                            {
                                stoppedBeforeComplete = true;
                                break;
                            }
                        }
                    }

                    JobActionResult jobActionResult;

                    if (fetchError)
                    {
                        jobActionResult = JobActionResult.Error;
                    }
                    else if (trackListAdditions.Count + trackListUpdates.Count > 0)
                    {
                        jobActionResult = JobActionResult.Success;
                    }
                    else
                    {
                        jobActionResult = JobActionResult.Warning;
                    }

                    debugCounter = 4;

                    if (!BackgroundJobManager.StopIsPending())
                    {
                        if (trackListAdditions.Count > 0 || trackListUpdates.Count > 0)
                        {
                            LogWriter.Debug("Adding new tracks");
                            var newTrackAdditions = AddOrUpdateTracksToPlaylist(trackListAdditions, true);
                            LogWriter.Debug("Updating existing tracks");
                            AddOrUpdateTracksToPlaylist(trackListUpdates, true);

                            RecalculatePlaylistSkipBuffer();
                            if (LogWriter.IsDebugEnabled)
                            {
                                var counter = 0;
                                foreach (var track in newTrackAdditions)
                                {
                                    counter++;
                                    LogWriter.Debug("ADDING To UI Track[" + track.Title + "] " + counter + "/" + newTrackAdditions.Count);
                                }
                            }
                            RaiseTracksAddedToPlaylistEvent(newTrackAdditions);
                            trackListAdditions.Clear();
                            trackListUpdates.Clear();

                            if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                            {
                                ReportMaxTracksLimitReached(TrackListType.Playlist);
                                break;
                            }
                        }
                    }

                    debugCounter = 5;

                    LogWriter.Info("Tracks Added [" + tracksAdded + "] Tracks Updated [" + tracksUpdated + "] Tracks Already Listened [" + alreadyFetched + "] Source[" + currentDataSourceName + "]");

                    debugCounter = 6;

                    newTracksTotal += tracksAdded;
                    tracksUpdatedTotal += tracksUpdated;
                    tracksAlreadyFetched += alreadyFetched;

                    debugCounter = 7;

                    if (!_datasourceManager.GenreHasMore())
                    {
                        progress += stepSize;
                        debugCounter = 8;

                        SaveApplicationSettings();
                    }

                    debugCounter = 9;
                    if (TrackUpdateProgressEvent != null)
                    {
                        TrackUpdateProgressEvent((int)progress, jobActionResult);
                    }

                    if (BackgroundJobManager.StopIsPending())
                    {
                        stoppedBeforeComplete = true;
                        LogWriter.Info("Getting latest tracks cancelled");
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, String.Format("BackgroundGetLatest DebugStage[{0}]", debugCounter), false));
            }

            LogWriter.Info("New Tracks Found [" + newTracksTotal + "] Tracks Updated [" + tracksUpdatedTotal + "] Tracks Already Listened [" + tracksAlreadyFetched + "]");

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            LogWriter.Info("Finished getting latest tracks");

            if (stoppedBeforeComplete)
            {
                ActionManager.SaveGetCancelledAction();
            }
            else
            {
                ActionManager.SaveGetFinishedAction();
            }

            AutoSyncManager.RecordLastFetchTimesChanged(
                GetDatasourceManager().GetLastFetchTimes());

            if (_appSettings.bAutoPreloadAfterGetLatest && !stoppedBeforeComplete)
            {
                PreloadTracks();
            }
        }

        private void FetchTracksFromAPI(String fetchType, FilterMode filterMode, object data)
        {
            double progress = 0;
            double stepSize = 100;

            var offset = 0;

            LogWriter.Info(String.Format("Getting [{0}] tracks from API", fetchType));

            if (fetchType.Equals("Popular"))
            {
                ActionManager.SaveGetPopularAction();
            }
            else if (fetchType.Equals("Chart"))
            {
                ActionManager.SaveGetChartPlaylistAction();
            }

            var newTracksTotal = 0;
            var tracksUpdatedTotal = 0;
            var tracksAlreadyFetched = 0;
            var stoppedBeforeComplete = false;

            var trackListAdditions = new List<DLL_Track>();
            var trackListUpdates = new List<DLL_Track>();

            while (progress < 100 && !BackgroundJobManager.StopIsPending())
            {
                if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                {
                    ReportMaxTracksLimitReached(TrackListType.Playlist);
                    break;
                }

                var filteredTracks = new List<DLL_Track>();
                var fetchError = false;

                try
                {
                    GetTracksResponse getTracksResponse;

                    switch (fetchType)
                    {
                        case "Popular":
                            getTracksResponse = ApiUtils.GetPopularTracks((List<String>)data, offset, ApplicationInstanceId);
                            break;
                        case "Chart":
                            getTracksResponse = ApiUtils.GetChartTracks((String)data, offset, ApplicationInstanceId);
                            break;
                        default:
                            throw new NotSupportedException(fetchType);
                    }

                    // will == true first time then you trigger offsets
                    if (getTracksResponse.TotalTracks > 0)
                    {
                        filteredTracks = _filterManager.FilterTracks(getTracksResponse.Tracks, filterMode, false);

                        stepSize = 100.0 / ((double)getTracksResponse.TotalTracks / ApiUtils.TracksToReturnDuringGet);

                        if (getTracksResponse.TotalTracks > (getTracksResponse.Offset + getTracksResponse.Tracks.Count))
                        {
                            offset = getTracksResponse.Offset + ApiUtils.TracksToReturnDuringGet;
                        }
                    }
                }
                catch (Exception ex)
                {
                    fetchError = true;
                    LogWriter.Error("Exception raised [" + ex.Message + "]");
                }

                var tracksAdded = 0;
                var tracksUpdated = 0;
                var alreadyFetched = 0;

                foreach (var track in filteredTracks)
                {
                    if (!_trackHistoryManager.TrackInHistory(track))
                    {
                        if (!_playlistManager.IsTrackInList(track))
                        {
                            trackListAdditions.Add(track);
                            tracksAdded++;
                            LogWriter.Debug("New track [" + track.Title + "] added");
                        }
                        else
                        {
                            trackListUpdates.Add(track);
                            tracksUpdated++;

                            LogWriter.Debug("Existing track [" + track.Title + "] updated");
                        }
                    }
                    else
                    {
                        alreadyFetched++;

                        LogWriter.Debug("Already heard track [" + track.Title + "] skipped");
                    }

                    if (BackgroundJobManager.StopIsPending())
                    {
                        stoppedBeforeComplete = true;
                        break;
                    }
                }

                JobActionResult jobActionResult;

                if (fetchError)
                {
                    jobActionResult = JobActionResult.Error;
                }
                else if (trackListAdditions.Count + trackListUpdates.Count > 0)
                {
                    jobActionResult = JobActionResult.Success;
                }
                else
                {
                    jobActionResult = JobActionResult.Warning;
                }

                if (!BackgroundJobManager.StopIsPending())
                {
                    if (trackListAdditions.Count > 0 || trackListUpdates.Count > 0)
                    {
                        LogWriter.Debug("Adding new tracks");
                        var newTrackAdditions = AddOrUpdateTracksToPlaylist(trackListAdditions, true);
                        LogWriter.Debug("Updating existing tracks");
                        AddOrUpdateTracksToPlaylist(trackListUpdates, true);

                        RecalculatePlaylistSkipBuffer();
                        if (LogWriter.IsDebugEnabled)
                        {
                            var counter = 0;
                            foreach (var track in newTrackAdditions)
                            {
                                counter++;
                                LogWriter.Debug("ADDING To UI Track[" + track.Title + "] " + counter + "/" + newTrackAdditions.Count);
                            }
                        }
                        RaiseTracksAddedToPlaylistEvent(newTrackAdditions);
                        trackListAdditions.Clear();
                        trackListUpdates.Clear();

                        if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                        {
                            ReportMaxTracksLimitReached(TrackListType.Playlist);
                            break;
                        }
                    }
                }

                LogWriter.Info("Tracks Added [" + tracksAdded + "] Tracks Updated [" + tracksUpdated + "] Tracks Already Listened [" + alreadyFetched + "]");

                newTracksTotal += tracksAdded;
                tracksUpdatedTotal += tracksUpdated;
                tracksAlreadyFetched += alreadyFetched;

                progress += stepSize;

                if (TrackUpdateProgressEvent != null)
                {
                    TrackUpdateProgressEvent((int)progress, jobActionResult);
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    stoppedBeforeComplete = true;
                    LogWriter.Info(String.Format("Getting [{0}] tracks from API cancelled", fetchType));
                }
            }

            LogWriter.Info("New Tracks Found [" + newTracksTotal + "] Tracks Updated [" + tracksUpdatedTotal + "] Tracks Already Listened [" + tracksAlreadyFetched + "]");

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            LogWriter.Info(String.Format("Finished getting [{0}] tracks from API", fetchType));

            if (stoppedBeforeComplete)
            {
                ActionManager.SaveGetCancelledAction();
            }
            else
            {
                ActionManager.SaveGetFinishedAction();
            }

            if (_appSettings.bAutoPreloadAfterGetLatest && !stoppedBeforeComplete)
            {
                PreloadTracks();
            }
        }

        #region Background Preload Methods
        public void PreloadTracks()
        {
            LogWriter.Debug("Requesting TrackPreload job");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { BackgroundPreloadTracks(TrackListType.Unspecified); }
                    , "Preloading tracks..");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        public void PreloadTracks(TrackListType listType)
        {
            LogWriter.Debug("Requesting TrackPreload job");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { BackgroundPreloadTracks(listType); }
                    , "Preloading tracks..");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        internal void RaisePreloadProgressEvent(int progress, String text, JobActionResult jobActionResult, List<PreloadTrack> tracks)
        {
            if (PreloadProgressEvent != null)
                PreloadProgressEvent(progress, text, jobActionResult, tracks);
        }

        internal void RaisePreloadFinishedEvent()
        {
            if (PreloadFinishedEvent != null)
                PreloadFinishedEvent();
        }

        internal void RaisePlaylistChangedEvent()
        {
            if (PlaylistChangedEvent != null)
                PlaylistChangedEvent();
        }

        private void BackgroundPreloadTracks(TrackListType listType)
        {
            if (String.IsNullOrEmpty(_envSettings.PreloadDirectory))
            {
                LogWriter.Warn("NOT Preloading, no preload directory set");
                return;
            }

            LogWriter.Debug("Performing Background TrackPreload()");

            var tracksToPreload = new List<PreloadTrack>();

            if (listType.Equals(TrackListType.Unspecified) || listType.Equals(TrackListType.Playlist))
            {
                foreach (var track in _playlistManager.GetNonPreloadedTracks().ToArray())
                {
                    tracksToPreload.Add(new PreloadTrack() { Track = track, TrackListTypes = new List<TrackListType>() { TrackListType.Playlist } });
                }
            }

            if (listType.Equals(TrackListType.Unspecified) || listType.Equals(TrackListType.Shortlist))
            {
                foreach (var track in _shortlistManager.GetNonPreloadedTracks().ToArray())
                {
                    var added = false;

                    foreach (var checkTracksToPreload in tracksToPreload)
                    {
                        if (checkTracksToPreload.Track.Equals(track))
                        {
                            checkTracksToPreload.TrackListTypes.Add(TrackListType.Shortlist);
                            added = true;
                            break;
                        }
                    }

                    if (!added)
                    {
                        tracksToPreload.Add(new PreloadTrack() { Track = track, TrackListTypes = new List<TrackListType>() { TrackListType.Shortlist } });
                    }
                }
            }

            if (_appSettings.batchPreloadAmount > 0)
            {
                if (tracksToPreload.Count > _appSettings.batchPreloadAmount)
                {
                    tracksToPreload = tracksToPreload.Take(_appSettings.batchPreloadAmount).ToList();
                }
            }

            LogWriter.Info("Preloading [" + tracksToPreload.Count + "] tracks");

            RaisePreloadProgressEvent(0, String.Format("Preloading tracks.. {0} of {1}", 0, tracksToPreload.Count), JobActionResult.Success, null);

            double progress = 0;

            double stepSize = 0;

            if (tracksToPreload.Count > 0)
            {
                stepSize = 100.0 / tracksToPreload.Count;
            }

            var diskSpaceThresholdCrossed = false;
            var tracksProcessed = 0;

            foreach (PreloadTrack track in tracksToPreload)
            {
                if (BackgroundJobManager.StopIsPending())
                {
                    break;
                }

                var freeSpace = NetworkHelper.GetDiskSpaceFromPathInMB(_envSettings.PreloadDirectory);

                if (freeSpace <= MinDiskSpaceAllowedInMB)
                {
                    LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB + "]MB reached, Freespace on [" + _envSettings.PreloadDirectory + "] is [" + freeSpace + "]MB");
                    diskSpaceThresholdCrossed = true;
                    break;
                }

                Boolean preloadFailed = false;

                if (_datasourceManager.TrackPreviewUrlNeedsResolving(track.Track))
                {
                    LogWriter.Debug("Resolving PreviewURL [" + track.Track.GetPreviewURL() + "]");

                    if (!_datasourceManager.ResolveExtendedTrackData(track.Track))
                    {
                        preloadFailed = true;
                        LogWriter.Warn("Failed resolving PreviewURL [" + track.Track.GetPreviewURL() + "] for Track[" + track.Track.Title + "]");
                    }
                    else
                    {
                        LogWriter.Debug("PostResolve PreviewURL [" + track.Track.GetPreviewURL() + "]");
                    }
                }

                JobActionResult jobActionResult;

                if (!preloadFailed && _playlistManager.PreloadTrack(track.Track))
                {
                    foreach (var trackListType in track.TrackListTypes)
                    {
                        _dataAccessManager.UpdateTrackInList(track.Track, trackListType, "Preload");
                    }

                    jobActionResult = JobActionResult.Success;
                }
                else
                {
                    jobActionResult = JobActionResult.Error;
                }

                progress += stepSize;
                tracksProcessed++;

                RaisePreloadProgressEvent(
                    (int)progress, String.Format("Preloading tracks.. {0} of {1}", tracksProcessed, tracksToPreload.Count), jobActionResult, new List<PreloadTrack>() { track });
            }

            if (diskSpaceThresholdCrossed)
            {
                LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB + "MB] reached for preload directory, preloading terminated");
                RaiseShowMessageEvent(
                    "Insufficient storage space remaining",
                    "The free space threshold of " + MinDiskSpaceAllowedInMB
                        + "MB has been reached so no more track previews can be preloaded.\n\n"
                        + "Please clear up some space before trying to preload any more tracks.",
                    MessageType.Exclamation, MessageButtons.Ok
                );
            }

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            RaisePreloadFinishedEvent();

            LogWriter.Debug("Finished Background TrackPreload()");
        }
        #endregion
        #region Background Recheckprices Methods

        public void RecheckPrices()
        {
            LogWriter.Debug("Start RecheckPrices() of all shortlist tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                List<DLL_Track> oTracksToCheck =
                    ObjectCopier.Clone(_shortlistManager.GetTrackList());

                BackgroundJobManager.StartJob(
                    delegate { DoRecheckPrices(oTracksToCheck); }
                    , "RecheckPrices", "Rechecking prices..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        public void RecheckPrices(List<DLL_Track> tracksToCheck)
        {
            LogWriter.Debug(String.Format("Start RecheckPrices of {0} tracks", tracksToCheck.Count));

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(
                    delegate { DoRecheckPrices(tracksToCheck); }
                    , "RecheckPrices", "Rechecking prices..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void DoRecheckPrices(List<DLL_Track> tracksToCheck)
        {
            List<DLL_Track> tracksChanged = new List<DLL_Track>();

            List<TrackDatasource> validDatasources = _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true);

            LogWriter.Info(String.Format("Rechecking prices using {0} datasources", validDatasources.Count));

            double progress = 0;
            double stepAmount = 100.0 / (validDatasources.Count * tracksToCheck.Count);
            int tracksChecked = 0;

            foreach (var trackToCheck in tracksToCheck)
            {
                tracksChecked++;
                LogWriter.Info(String.Format("{0}/{1} Rechecking price on [{2}][{3}]..", tracksChecked, tracksToCheck.Count, trackToCheck.Artist, trackToCheck.Title));

                double cheapestPriceAccurate = 99999;

                DLL_TrackPrice originalCheapestPrice =
                _datasourceManager.GetCheapestAccuratePrice(
                    trackToCheck, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode, false);
                if (originalCheapestPrice != null)
                {
                    TrackDatasource datasource = _datasourceManager.GetRegisteredDatasourceByName(originalCheapestPrice.Source);

                    if (datasource != null)
                    {
                        cheapestPriceAccurate =
                            datasource.BuildAccuratePrice(
                                originalCheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
                        LogWriter.Debug("CurrentCheapest[" + originalCheapestPrice.Source + ", " + cheapestPriceAccurate + "]");
                    }
                    else
                    {
                        LogWriter.Warn(String.Format("Datasource[{0}] missing when rechecking prices", originalCheapestPrice.Source));
                    }
                }

                DLL_TrackPrice newCheapestPrice = null;
                TrackDatasource cheapestDatasource = null;

                DLL_Track listItem = _shortlistManager.GetTrackListItemThatMatches(trackToCheck);

                if (listItem != null)
                {
                    foreach (TrackDatasource validDatasource in _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true))
                    {
                        LogWriter.Info("Checking prices at [" + validDatasource.GetName() + "]");
                        bool alteredSearchFilter = false;

                        DLL_Track trackToSearch = ObjectCopier.Clone(trackToCheck);
                        DLL_Track priceResults;

                        while (true)
                        {
                            priceResults = null;

                            //Try to get back track from datasource
                            try
                            {
                                priceResults =
                                  validDatasource.SearchRecheckPricesTrackData(trackToSearch, _appSettings.VoteForUnavailableTracks);
                            }
                            catch (ContentFetchException)
                            {
                                priceResults = null;
                            }

                            Boolean searchNotTweaked = !alteredSearchFilter;

                            //If there isn't already a result and we havn't yet altered the search words
                            if (searchNotTweaked && priceResults == null)
                            {
                                alteredSearchFilter = true; //filter alteration done

                                //Alter title until there are no known filter words in the title
                                string alteredTitle =
                                    TrackComparisonManager.TransformTitleToAlternativeSearchTitle(trackToSearch.Title);

                                if (alteredTitle.Equals(trackToSearch.Title))
                                {
                                    //No alteration to make so give up
                                    break;
                                }
                                //Try again but with a different title
                                trackToSearch.Title = alteredTitle;
                            }
                            else
                            {
                                //Finished
                                break;
                            }
                        }


                        JobActionResult jobActionResult;

                        //We'll have the original track returned from the datasource
                        if (priceResults != null)
                        {
                            jobActionResult = JobActionResult.Warning;

                            foreach (var returnedPrice in priceResults.Prices)
                            {
                                trackToCheck.AddPrice(returnedPrice);

                                listItem.AddPrice(returnedPrice);

                                LogWriter.Debug(
                                    "Checked [" + returnedPrice.Source + "] Base[" + returnedPrice.Price + "] Accurate[" +
                                    _datasourceManager.GetRegisteredDatasourceByName(returnedPrice.Source).BuildAccuratePrice(
                                        returnedPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) + "]..");

                                if (validDatasource.BuildAccuratePrice(
                                    returnedPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) < cheapestPriceAccurate)
                                {
                                    newCheapestPrice = returnedPrice;
                                    cheapestDatasource = validDatasource;
                                    jobActionResult = JobActionResult.Success;
                                }
                            }

                            trackToCheck.AddSource(priceResults.Sources[0].Source, priceResults.Sources[0].URL);

                            listItem.AddSource(priceResults.Sources[0].Source, priceResults.Sources[0].URL);

                            if (priceResults.Genres.Count > 0)
                            {
                                Utils.AddGenreToTrack(trackToCheck, priceResults.Genres[0]);
                                Utils.AddGenreToTrack(listItem, priceResults.Genres[0]);
                            }

                            if (!String.IsNullOrEmpty(priceResults.CoverURL) && String.IsNullOrEmpty(listItem.CoverURL))
                            {
                                listItem.CoverURL = priceResults.CoverURL;
                                trackToCheck.CoverURL = priceResults.CoverURL;
                            }

                            if (priceResults.Bpm > 0 && !listItem.Bpm.Equals(priceResults.Bpm))
                            {
                                listItem.Bpm = priceResults.Bpm;
                                trackToCheck.Bpm = priceResults.Bpm;
                            }

                            _dataAccessManager.UpdateTrackInList(listItem, TrackListType.Shortlist, "RecheckPrices");

                            if (!tracksChanged.Contains(listItem))
                            {
                                tracksChanged.Add(listItem);
                            }
                        }
                        else
                        {
                            LogWriter.Debug("Checked [" + validDatasource.GetName() + "] NO trackdata found");
                            jobActionResult = JobActionResult.Warning;
                        }

                        progress += stepAmount;

                        if (RecheckPricesProgressEvent != null)
                            RecheckPricesProgressEvent((int)progress, jobActionResult);

                        if (BackgroundJobManager.StopIsPending())
                        {
                            break;
                        }
                    }

                    if (newCheapestPrice != null)
                    {
                        LogWriter.Info(
                            "Cheaper price found [" + newCheapestPrice.Source + ", " +
                            cheapestDatasource.BuildAccuratePrice(
                                newCheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) + "]");
                    }
                    else
                    {
                        LogWriter.Info("No cheaper price found");
                    }

                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                        //remove any duff formatless pricings
                    List<DLL_TrackPrice> listToRemove = new List<DLL_TrackPrice>();
                    foreach (var price in trackToCheck.Prices)
                    {
                        if (String.IsNullOrEmpty(price.Format))
                        {
                            listToRemove.Add(price);
                        }
                    }
                    if (trackToCheck.Prices.Count > listToRemove.Count)
                    {
                        foreach (var price in listToRemove)
                        {
                            trackToCheck.Prices.Remove(price);
                        }

                        _dataAccessManager.UpdateTrackInList(trackToCheck, TrackListType.Shortlist, "RecheckPrices");
                    }
                    //end duff check
                }
            }

            if (!BackgroundJobManager.StopIsPending())
            {
                ActionManager.SaveRecheckPricesAction();
            }

            AutoSyncManager.RecordTracksUpdatedInList(tracksChanged, TrackListType.Shortlist);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            LogWriter.Debug("Finished RecheckPrices()");
        }
        #endregion

        public void PlayPreviousPlaylistTrack()
        {
            _playlistManager.PlayPreviousTrack();
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);
        }

        public DLL_Track GetPlayingPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public DLL_Track GetPlayingShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        public void PlayNextPlaylistTrack()
        {
            LogWriter.Debug("Playing the NextPlaylistTrack");

            bool markTrackAsListened = true;

            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackAsListened = false;
                _trackFailedToPlay = false;
            }

            if (!_playlistManager.PlayNextTrack(IsFastListenEnabled(), false,
                    _appSettings.bMediaPlayerSkipTracksBySameArtist, _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                    (Boolean)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), markTrackAsListened)
                )
            {
                _trackFailedToPlay = true;

                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent(
                        "Player Error",
                        "The preview URL could not be resolved from it's source []. The source is a broken link.",
                        MessageType.Error, MessageButtons.Ok);
                }

                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded())
            {
                if ((Boolean)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                {
                    _bufferingMessageShown = false;
                }
            }
        }

        public void PlayNextArtistPlaylistTrack()
        {
            var ignoreArtist = _appSettings.IgnoreArtistWhenSkipping;

            LogWriter.Debug(String.Format("Playing the NextArtistPlaylistTrack &Ignoring[{0}]", ignoreArtist));

            //quit now so we don't even skip it
            if (ignoreArtist && _playlistManager.GetPlayingTrack() != null)
            {
                var artist = _playlistManager.GetPlayingTrack().Artist;

                if (!String.IsNullOrEmpty(artist))
                {
                    AddFilter(new DLL_Filter("artist", "exclude", artist, "contains"));
                }
            }

            bool markTrackAsListened = true;

            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackAsListened = false;
                _trackFailedToPlay = false;
            }

            if (!_playlistManager.PlayNextTrack(true, false, true, _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                (Boolean)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), markTrackAsListened)
                )
            {
                _trackFailedToPlay = true;

                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent(
                        "Player Error",
                        "The preview URL could not be resolved from it's source []. The source is a broken link.",
                        MessageType.Error, MessageButtons.Ok);
                }

                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded())
            {
                if ((Boolean)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                {
                    _bufferingMessageShown = false;
                }
            }
        }

        public void PlayNextLabelPlaylistTrack()
        {
            var ignoreLabel = _appSettings.IgnoreLabelWhenSkipping;

            LogWriter.Debug(String.Format("Playing the NextLabelPlaylistTrack &Ignoring[{0}]", ignoreLabel));

            //quit now so we don't even skip it
            if (ignoreLabel && _playlistManager.GetPlayingTrack() != null)
            {
                var publishingLabel = _playlistManager.GetPlayingTrack().PublishingLabel;

                if (!String.IsNullOrEmpty(publishingLabel))
                {
                    AddFilter(new DLL_Filter("label", "exclude", publishingLabel, "contains"));
                }
            }

            bool markTrackAsListened = true;

            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackAsListened = false;
                _trackFailedToPlay = false;
            }

            if (!_playlistManager.PlayNextTrack(true, true, false, _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                (Boolean)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), markTrackAsListened
                )
            )
            {
                _trackFailedToPlay = true;

                if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent(
                        "Player Error",
                        "The preview URL could not be resolved from it's source []. The source is a broken link.",
                        MessageType.Error, MessageButtons.Ok);
                }

                PlayNextPlaylistTrack();
            }
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Playlist);
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded())
            {
                if ((Boolean)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                {
                    _bufferingMessageShown = false;
                }
            }
        }

        public void PlayFromPlaylistTrack(DLL_Track trackToPlayFrom)
        {
            SetActiveTrackList(TrackListType.Playlist);
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
            _playlistManager.PlayFromTrack(trackToPlayFrom);
        }

        public void PlayPreviousShortlistTrack()
        {
            _shortlistManager.PlayPreviousTrack();
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        public void PlayNextShortlistTrack()
        {
            _shortlistManager.PlayNextTrack(IsFastListenEnabled(), false, false, false,
                (Boolean)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), false
            );
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        public void PlayFromShortlistTrack(DLL_Track trackToPlayFrom)
        {
            _shortlistManager.PlayFromTrack(trackToPlayFrom);
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        //this stops media player re-entrancy
        public void SkipCurrentTrack(int skipPercent)
        {
            _skippingCurrentTrack = true;
            _playlistManager.SkipPlayingTrack(skipPercent);
            _skippingCurrentTrack = false;
        }

        public bool IsSkippingCurrentTrack()
        {
            return _skippingCurrentTrack;
        }

        public Boolean LikePlaylistTrack(DLL_Track trackToLike, Boolean recordForAutoSync)
        {
            if (trackToLike != null)
            {
                if (_shortlistManager.AddTrackToList(trackToLike))
                {
                    LogWriter.Debug(
                        "Liked track Artist[" + trackToLike.Artist + "] Title[" + trackToLike.Title + "]");

                    RaiseTrackLikedEvent(trackToLike);
                    ActionManager.SaveAddToShortlistAction(trackToLike);

                    if (recordForAutoSync)
                    {
                        LogWriter.Debug("Recording liked track for AutoSync Artist[" +
                                        trackToLike.Artist + "] Title[" + trackToLike.Title + "]");
                        AutoSyncManager.RecordTrackAddedToList(trackToLike, TrackListType.Shortlist);
                    }

                    RaiseShowNotificationMessageEvent(NotificationMessage.TrackAddedToShortlist, "Track added to shortlist");

                    return true;
                }
            }

            return false;
        }

        public Boolean LikeCurrentPlaylistTrack()
        {
            return LikePlaylistTrack(_playlistManager.GetPlayingTrack(), true);
        }

        public void RemoveTrackFromPlaylist(DLL_Track trackToRemove, Boolean getUserConfirmation, Boolean recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    LogWriter.Debug("Removing track from playlist [" + trackToRemove.Title + "]");

                    if (_playlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
                    {
                        LogWriter.Debug("Removing track from playlist GUI [" + trackToRemove.Title + "]");
                        //track removed from the manager so remove from the Interface
                        if (TrackRemovedFromPlaylistEvent != null)
                            TrackRemovedFromPlaylistEvent(trackToRemove);

                        RaisePlaylistChangedEvent();
                    }
                }
            }
        }

        public void RemoveTracksFromPlaylist(List<DLL_Track> tracksToRemove, Boolean getUserConfirmation, Boolean recordForAutoSync, Boolean executeInBackgroundThread = true)
        {
            if (tracksToRemove != null && tracksToRemove.Count > 0 &&
                !BackgroundJobManager.IsProcessing(true))
            {
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    if (executeInBackgroundThread)
                    {
                        BackgroundJobManager.StartJob(
                            delegate { RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync, true); }
                            , String.Format("Removing {0} tracks from playlist", tracksToRemove.Count), true);
                    }
                    else
                    {
                        RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync, false);
                    }
                }
            }
        }

        private void RemoveTracksFromPlaylistInBackground(List<DLL_Track> tracksToRemove, Boolean recordForAutoSync, Boolean showProgress)
        {
            var jobName = String.Format("Removing {0} tracks from playlist", tracksToRemove.Count);

            if (showProgress)
            {
                BackgroundJobManager.UpdateGUIForJobState(jobName, 0, false);
            }

            var stepSize = (100F / tracksToRemove.Count);
            float progress = 0;
            var tracksRemovedBuffer = new List<DLL_Track>();

            foreach (var track in tracksToRemove)
            {
                progress += stepSize;
                tracksRemovedBuffer.Add(track);

                if (tracksRemovedBuffer.Count >= 200)
                {
                    _playlistManager.RemoveTracksFromList(tracksRemovedBuffer, recordForAutoSync);
                    tracksRemovedBuffer.Clear();
                }

                if (showProgress)
                {
                    BackgroundJobManager.UpdateGUIForJobState(jobName, (int)progress, false);
                }
            }

            if (tracksRemovedBuffer.Count > 0)
            {
                _playlistManager.RemoveTracksFromList(tracksRemovedBuffer, recordForAutoSync);
                tracksRemovedBuffer.Clear();
            }

            RaiseTracksRemovedFromPlaylistEvent(tracksToRemove);
            RaisePlaylistChangedEvent();

            if (showProgress)
            {
                BackgroundJobManager.ShowJobFinished();
                BackgroundJobManager.Pause();
                BackgroundJobManager.CleanupJob();
            }
        }

        public void RemoveTracksFromPlaylistByLabel(String labelKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.PublishingLabel.Equals(labelKey))
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromPlaylistByArtist(String artistKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.Artist.Equals(artistKey))
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromPlaylistByGenre(String genreKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.Genres.Count == 1 && track.Genres[0].Equals(genreKey))
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromPlaylistByAge(String ageKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                bool addTrack = false;

                switch (ageKey)
                {
                    case "in the future":
                        if (track.ReleaseDate > DateTime.Today)
                        {
                            addTrack = true;
                        }

                        break;
                    case "older than a week":
                        if (track.ReleaseDate < DateTime.Today.AddDays(-7))
                        {
                            addTrack = true;
                        }

                        break;
                    case "older than 2 weeks":
                        if (track.ReleaseDate < DateTime.Today.AddDays(-14))
                        {
                            addTrack = true;
                        }

                        break;
                    case "older than a month":
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                        {
                            addTrack = true;
                        }

                        break;
                    case "older than 3 months":
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                        {
                            addTrack = true;
                        }

                        break;
                    case "older than 6 months":
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                        {
                            addTrack = true;
                        }

                        break;
                }

                if (addTrack)
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromPlaylistByBpm(String bpmKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                bool addTrack = false;

                switch (bpmKey)
                {
                    case "less 70 BPM":
                        if (track.Bpm > 0 && track.Bpm < 70)
                        {
                            addTrack = true;
                        }

                        break;
                    case "70 to 100 BPM":
                        if (track.Bpm >= 70 && track.Bpm <= 100)
                        {
                            addTrack = true;
                        }

                        break;
                    case "101 to 110 BPM":
                        if (track.Bpm >= 101 && track.Bpm <= 110)
                        {
                            addTrack = true;
                        }

                        break;
                    case "111 to 120 BPM":
                        if (track.Bpm >= 111 && track.Bpm <= 120)
                        {
                            addTrack = true;
                        }

                        break;
                    case "121 to 130 BPM":
                        if (track.Bpm >= 121 && track.Bpm <= 130)
                        {
                            addTrack = true;
                        }

                        break;
                    case "131 to 140 BPM":
                        if (track.Bpm >= 131 && track.Bpm <= 140)
                        {
                            addTrack = true;
                        }

                        break;
                    case "over 140 BPM":
                        if (track.Bpm > 140)
                        {
                            addTrack = true;
                        }

                        break;
                }

                if (addTrack)
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromPlaylistBySource(String sourceKey)
        {
            var tracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.Sources.Count == 1 && track.Sources[0].Source.Equals(sourceKey))
                {
                    tracksToRemove.Add(track);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, true);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, true);
            }
        }

        public void RemoveTracksFromShortlist(List<DLL_Track> tracksToRemove, Boolean getUserConfirmation, Boolean recordForAutoSync)
        {
            if (tracksToRemove != null && tracksToRemove.Count > 0)
            {
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    foreach (var trackToRemove in tracksToRemove)
                    {
                        LogWriter.Debug("Removing track from shortlist [" + trackToRemove.Title + "]");

                        if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
                        {
                            LogWriter.Debug("Removing track from shortlist GUI [" + trackToRemove.Title + "]");
                            //track removed from the manager so remove from the Interface
                            if (TrackRemovedFromShortlistEvent != null)
                                TrackRemovedFromShortlistEvent(trackToRemove);
                        }
                    }
                }
            }
        }

        public void RemoveTrackFromShortlist(DLL_Track trackToRemove, Boolean forceRemove, Boolean recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                if (BackgroundJobManager.IsProcessing(false) && BackgroundJobManager.JobName.Equals("RecheckPrices"))
                {
                    RaiseShowMessageEvent(
                        "Warning",
                        "Can't remove tracks from the Shortlist while rechecking prices, cancel rechecking prices before trying to remove tracks",
                        MessageType.Exclamation,
                        MessageButtons.Ok);
                }
                else if (forceRemove || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    DoRemoveTrackFromShortlist(trackToRemove, recordForAutoSync);
                }
            }
        }

        internal Boolean DoRemoveTrackFromShortlist(DLL_Track trackToRemove, Boolean recordForAutoSync)
        {
            LogWriter.Debug("Removing track from shortlist [" + trackToRemove.Title + "]");

            if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
            {
                LogWriter.Debug("Removing track from shortlist GUI [" + trackToRemove.Title + "]");
                //track removed from the manager so remove from the Interface
                if (TrackRemovedFromShortlistEvent != null)
                    TrackRemovedFromShortlistEvent(trackToRemove);

                return true;
            }

            return false;
        }

        public static Boolean TagFile(string pathToFile, TrackTAGS tagsToSet, String postTagMoveLocation)
        {
            try
            {
                Tagging.PrepareAndTagFile(pathToFile, tagsToSet);

                if (!String.IsNullOrEmpty(postTagMoveLocation))
                {
                    LogWriter.Debug("Moving tagged file from [" + pathToFile + "] to Directory[" + postTagMoveLocation + "]");

                    string fileName = Path.GetFileName(pathToFile);

                    if (!String.IsNullOrEmpty(fileName))
                    {
                        LogWriter.Debug("Target filename [" + fileName + "]");

                        if (!String.IsNullOrEmpty(postTagMoveLocation) && !Directory.Exists(postTagMoveLocation))
                        {
                            try
                            {
                                Directory.CreateDirectory(postTagMoveLocation);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating directory [" + postTagMoveLocation + "] to move files after tagging", false));
                            }
                        }

                        if (Directory.Exists(postTagMoveLocation))
                        {
                            string targetLocation = Path.Combine(postTagMoveLocation, fileName);

                            LogWriter.Debug("Target filepath [" + targetLocation + "]");

                            try
                            {
                                if (File.Exists(targetLocation))
                                {
                                    LogWriter.Debug("Target file exists deleting");
                                    File.Delete(targetLocation);
                                }

                                File.Move(pathToFile, targetLocation);
                                LogWriter.Debug("File moved");
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error("Failed moving file [" + pathToFile + "] after tagging to [" + targetLocation + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, false));
                return false;
            }

            return true;
        }

        public String ConvertWavToAiff(String wavFilepath)
        {
            var aiffFilepath = StringHelper.MakeFilepathSafe(wavFilepath.Substring(0, wavFilepath.Length - 4) + ".aiff");

            LogWriter.Debug("Converting Wav[" + wavFilepath + "] to Aiff[" + aiffFilepath + "]");

            try
            {
                _audioConverter.ConvertWavToAiff(wavFilepath, aiffFilepath);

                if (_appSettings.DeleteOriginalFileAfterConversion)
                {
                    File.Delete(wavFilepath);
                }

                return aiffFilepath;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed converting file [" + wavFilepath + "] to [" + aiffFilepath + "]", false));
            }

            return null;
        }

        private void ValidatePreloads()
        {
            _playlistManager.ValidatePreloadedTracks();
            _shortlistManager.ValidatePreloadedTracks();
        }

        #region ApplicationSettings
        public void SaveApplicationSettings()
        {
            _dataAccessManager.SaveApplicationSettings(_appSettings);
        }

        public void SetAndSaveApplicationSettings(DLL_Settings applicationSettings)
        {
            _appSettings = applicationSettings;
            SaveApplicationSettings();
        }

        public void ReloadApplicationSettings()
        {
            _appSettings = _dataAccessManager.LoadApplicationSettings();
        }

        internal void ReloadLastFetchTimes()
        {
            _datasourceManager.ReloadLastFetchTimes();
        }

        internal void ReloadSupressedGenres()
        {
            _datasourceManager.ReloadSupressedGenres();
        }

        internal void ReloadDatasourceSettings()
        {
            _datasourceManager.ReloadDatasourceSettings();
        }

        #endregion

        #region EventHandlers
        //ApplicationExit
        public Boolean CloseApplication()
        {
            if (BackgroundJobManager.IsProcessing(false))
            {
                RaiseShowMessageEvent("Wait for job", "Please wait for background job to finish before exiting", MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }
            if (AutoSyncManager.PollInProgress())
            {
                RaiseShowMessageEvent("AutoSync", "AutoSync is running, please wait for it to finish before exiting", MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }

            if (!_installUpdateOnExit)
            {
                if (!HasApplicationRunBefore() && DataAccessIsInitialised && !FeedbackSentRecently())
                {
                    if (RaiseShowMessageEvent(
                            "Feedback",
                            "I pay attention to all feedback and it's very easy for you to send it anonymously.\n\n" + "" +
                            "Please leave some feedback before you leave so I can improve Trackhunter?",
                            MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                    {
                        OpenSendFeedbackDialog();
                        return false;
                    }
                }

                if (_appSettings.AutoSyncActive && AutoSyncManager.LocalQueueCount > 0)
                {
                    if (RaiseShowMessageEvent(
                        "Confirm",
                        "There are local changes which haven't been synchronised, are you sure you want to shut down without synchronising first?",
                        MessageType.Question, MessageButtons.YesNo) == MessageResult.No)
                    {
                        return false;
                    }
                }
                else
                {
                    if (RaiseShowMessageEvent(
                        "Confirm",
                        "Are you sure you want to exit?",
                        MessageType.Question, MessageButtons.YesNo) == MessageResult.No)
                    {
                        return false;
                    }
                }
            }

            CleanupApplication();

            return true;
        }

        // don't modify using ui dispatcher as method might be triggered by exit from installer
        internal void DoJobFrameUpdate(String message, int progress, JobActionResult actionResult, bool showCancelButton)
        {
            if (JobFrameUpdateEvent != null)
                JobFrameUpdateEvent(message, progress, actionResult, showCancelButton);
        }

        // don't modify using ui dispatcher as method might be triggered by exit from installer
        private void DoCleanupProgressUpdate(int progress, JobActionResult actionResult)
        {
            if (CleanupProgressEvent != null)
                CleanupProgressEvent(progress, actionResult);
        }

        private void CleanupApplication()
        {
            DoJobFrameUpdate("Cleaning up..", 0, JobActionResult.Success, false);

            if (DataAccessManager.IsInitialised)
            {
                _playlistManager.ClearListenedTracks();
                _dataAccessManager.RemoveListenedTracksFromPlaylist();

                _appSettings.bApplicationHasRunBefore = true;

                DoCleanupProgressUpdate(10, JobActionResult.Success);
                DoCleanupProgressUpdate(9, JobActionResult.Success);
                DoCleanupProgressUpdate(10, JobActionResult.Success);


                _trackHistoryManager.CleanupTrackHistory();
                _playlistManager.Persist();
                _shortlistManager.Persist();
                _filterManager.Persist();
                _datasourceManager.Persist();

                _facebookManager.SaveState();

                _dataAccessManager.SaveApplicationSettings(_appSettings);
            }

            DoCleanupProgressUpdate(20, JobActionResult.Success);
            DoCleanupProgressUpdate(19, JobActionResult.Success);
            DoCleanupProgressUpdate(20, JobActionResult.Success);

            if (!_installUpdateOnExit)
            {
                Housekeeping(true);
            }

            if (DataAccessManager.IsInitialised)
            {
                ChatManager.Cleanup();
            }

            DoCleanupProgressUpdate(100, JobActionResult.Success);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();

            //check if we're updating
            if (_installUpdateOnExit)
            {
                string result = _updateManager.InstallUpdate();
                if (!String.IsNullOrEmpty(result))
                {
                    RaiseShowMessageEvent("Update", result, MessageType.Error, MessageButtons.Ok);
                }
            }

            LogWriter.Info("Trackhunter shutdown");
        }

        #endregion

        #region Cleanup Methods

        public void CleanupPreloads(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (String.IsNullOrEmpty(_envSettings.PreloadDirectory) || !Directory.Exists(_envSettings.PreloadDirectory))
            {
                return;
            }

            if (TrackListsAreDisplayingView())
            {
                return;
            }

            var tracksOnDisk = Directory.GetFiles(_envSettings.PreloadDirectory);

            if (progressStepAmountToDivide > 0 && tracksOnDisk.Length > 0)
            {
                progressStepAmountToDivide = (progressStepAmountToDivide / tracksOnDisk.Length);
            }

            var tracks = new List<DLL_Track>();
            tracks.AddRange(_playlistManager.GetPreloadedTracks());
            tracks.AddRange(_shortlistManager.GetPreloadedTracks());

            foreach (var trackOnDisk in tracksOnDisk)
            {
                bool isReferenced = false;

                foreach (var track in tracks)
                {
                    if (track.PreloadedPreviewURL.Equals(trackOnDisk))
                    {
                        isReferenced = true;
                        break;
                    }
                }

                if (!isReferenced)
                {
                    try
                    {
                        File.Delete(trackOnDisk);
                        LogWriter.Debug("Cleaned unreferenced preload file [" + trackOnDisk + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced preload file [" + trackOnDisk + "]");
                    }
                }

                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }


        public void CleanupCoverArt(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (String.IsNullOrEmpty(_envSettings.CoverArtDirectory) || !Directory.Exists(_envSettings.CoverArtDirectory))
            {
                return;
            }

            if (TrackListsAreDisplayingView())
            {
                return;
            }

            var tracksOnDisk = Directory.GetFiles(_envSettings.CoverArtDirectory);

            if (progressStepAmountToDivide > 0 && tracksOnDisk.Length > 0)
            {
                progressStepAmountToDivide = (progressStepAmountToDivide / tracksOnDisk.Length);
            }

            var tracks = new List<DLL_Track>();
            tracks.AddRange(_playlistManager.GetTrackList());
            tracks.AddRange(_shortlistManager.GetTrackList());

            foreach (var trackOnDisk in tracksOnDisk)
            {
                bool isReferenced = false;
                var trackOnDiskName = Path.GetFileNameWithoutExtension(trackOnDisk);

                foreach (var track in tracks)
                {
                    if ((StringHelper.MakeCoverArtFilename(track)).Equals(trackOnDiskName))
                    {
                        isReferenced = true;
                        break;
                    }
                }

                if (!isReferenced)
                {
                    try
                    {
                        File.Delete(trackOnDisk);
                        LogWriter.Debug("Cleaned unreferenced cover art file [" + trackOnDisk + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced cover art file [" + trackOnDisk + "]");
                    }
                }

                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }
        #endregion

        #region Social Methods

        public String GetFacebookTrackhunterFanPageUrl()
        {
            return _facebookManager.GetFanpageUrl();
        }

        public String GetSupportPageUrl()
        {
            return SupportPageURL;
        }

        public String GetPrivacyPolicyPageUrl()
        {
            return PrivacyPolicyPageURL;
        }

        public String GetTermsAndConditionsPageUrl()
        {
            return TermsAndConditionsPageURL;
        }

        public String GetEULAPageUrl()
        {
            return EULAPageURL;
        }

        public Boolean URLIsFacebookCancelLoginUrl(String url)
        {
            return _facebookManager.URLIsFacebookCancelLoginUrl(url);
        }

        private Boolean DoTrackhunterLoginUsingFacebook()
        {
            LogWriter.Debug("Attempting Login to TrackhunterAPI using Facebook");

            if (_facebookManager.IsConnected())
            {
                int newUserProfileId = TrackhunterApiLoginManager.LoginWithFacebook(_facebookManager.GetUserId(), _facebookManager.GetUsersName(), _facebookManager.GetUsersEmailAddress(), _appSettings.ApplicationInstanceId, _appSettings.ProfileId);

                if (newUserProfileId > -1)
                {
                    if (_appSettings.ProfileId > -1 && newUserProfileId != _appSettings.ProfileId && _appSettings.AutoSyncActive)
                    {
                        ToggleAutoSyncState(MessageResult.Cancel);

                        RaiseShowMessageEvent(
                            "AutoSync",
                            "You've logged in with a different profile.\n\n" +
                            "AutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\n" +
                            "Please log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.",
                            MessageType.Exclamation,
                            MessageButtons.Ok
                        );
                    }

                    _appSettings.ProfileId = newUserProfileId;
                    return true;
                }
            }

            LogWriter.Warn("Can't log into TrackhunterAPI using Facebook as not logged into Facebook");
            return false;
        }

        public void ConnectToFacebook()
        {
            var webDialogSpec = new WebDialogSpec()
                {
                    URL = _facebookManager.GetLoginUrl(),
                    Action = WebDialogActions.FacebookLogin,
                    Title = "Connect Trackhunter to Facebook",
                };

            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        public void DisconnectFromFacebook()
        {
            var webDialogSpec = new WebDialogSpec()
                {
                    URL = _facebookManager.GetLogoutUrl(),
                    Action = WebDialogActions.FacebookLogout,
                    PostData = ""
                };

            RaiseOpenWebDialogEvent(webDialogSpec);
        }

        public Boolean LoginToFacebook(String responseData)
        {
            if (_facebookManager.LoginIsLikely(responseData))
            {
                var loginResult = _facebookManager.PerformLogin(responseData);

                if (loginResult.LoginSuccessful)
                {
                    var trackhunterLoginResult = DoTrackhunterLoginUsingFacebook();
                    CollectAndExposeDetailedVersionInformation();

                    if (!trackhunterLoginResult)
                    {
                        ClearFacebookAndTrackhunterLogin();
                        return trackhunterLoginResult;
                    }

                    RaiseAccountConnectionStateChangedEvent();
                    RaiseShowMessageEvent(
                        "Facebook connected",
                        "Trackhunter has been connected to your Facebook account",
                        MessageType.Information,
                        MessageButtons.Ok
                    );

                    return trackhunterLoginResult;
                }

                ClearFacebookAndTrackhunterLogin();

                var reasonCode = loginResult.ErrorCode.Equals("MissingEmail") ? "Email address is required for a Trackhunter account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";

                RaiseShowMessageEvent(
                    "Login failed",
                    String.Format("Facebook login failed.\n{0}", reasonCode),
                    MessageType.Exclamation,
                    MessageButtons.Ok
                );
                return false;
            }

            return false;
        }

        private void ClearFacebookAndTrackhunterLogin()
        {
            _facebookManager.ClearLogin();
            _appSettings.ProfileId = -1;

            if (IsAutoSyncActive())
            {
                ToggleAutoSyncState(MessageResult.Cancel);
            }

            SaveApplicationSettings();

            RaiseAccountConnectionStateChangedEvent();
        }

        private void RaiseAccountConnectionStateChangedEvent()
        {
            if (AccountConnectionStateChanged != null)
            {
                AccountConnectionStateChanged();
            }
        }

        public Boolean PerformFacebookDisconnect(String navigatedUrl)
        {
            ClearFacebookAndTrackhunterLogin();

            RaiseShowMessageEvent(
                "Facebook disconnect",
                "Trackhunter has been disconnected from your Facebook account",
                MessageType.Information,
                MessageButtons.Ok
            );

            return true;
        }

        public Boolean IsConnectedToFacebook(bool doTrackhunterApiLogin = true)
        {
            var isConnectedToFacebook = _facebookManager.IsConnected();

            if (isConnectedToFacebook && (!TrackhunterApiLoginManager.IsLoggedIn))
            {
                LogWriter.Debug("Not logged into Trackhunter");

                if (doTrackhunterApiLogin)
                {
                    DoTrackhunterLoginUsingFacebook();
                }
            }

            return isConnectedToFacebook;
        }

        public void ShareTrackOnFacebook(DLL_Track trackToShare)
        {
            if (_facebookManager.IsConnected())
            {
                _facebookManager.ShareTrackWithDialog(trackToShare.Title, trackToShare.Sources[0].URL);
            }
            else
            {
                RaiseShowMessageEvent(
                    "Share Track on Facebook",
                    "Please connect Trackhunter to your Facebook account to share tracks on your Facebook feed",
                    MessageType.Information,
                    MessageButtons.Ok
                );
            }
        }

        public void ShareApplicationOnFacebook()
        {
            _facebookManager.ShareTrackhunterWithDialog();
        }

        #endregion

        #region DebuggingMode

        public Boolean DebuggingModeEnabled()
        {
            return _debugModeEnabled;
        }

        public void SetDebugging(Boolean debuggingMode)
        {
            _debugModeEnabled = debuggingMode;

            // enable all debugging logging
            string desiredLevel = "DEBUG";

            if (!_debugModeEnabled)
            {
                desiredLevel = "WARN";
            }

            foreach (ILoggerRepository loggerRepository in LogManager.GetAllRepositories())
            {
                loggerRepository.Threshold = loggerRepository.LevelMap[desiredLevel];
                var logRepository = (Hierarchy)loggerRepository;

                foreach (ILogger log in logRepository.GetCurrentLoggers())
                {
                    ((Logger)log).Level = logRepository.LevelMap[desiredLevel];
                }
            }
        }

        #endregion

        #region Update Methods

        public Boolean CheckForUpdates()
        {
            var updateAvailable = false;

            try
            {
                if (!_updateManager.IsVersionChecked())
                {
                    BackgroundJobManager.UpdateGUIForJobState(
                        "Checking for updates..", 0, false);

                    if (_updateManager.UpdateIsAvailable())
                    {
                        updateAvailable = true;
                        LogWriter.Debug("App needs updating");

                        if (NotifyUserOfUpdateEvent != null)
                        {
                            NotifyUserOfUpdateEvent();
                        }

                        var localFilePath = _envSettings.TempAppUpdateFilePath;
                        LogWriter.Debug("Path to save update file[" + localFilePath + "]");

                        if (_updateManager.IsUpdateSaveLocationValid(localFilePath) && File.Exists(localFilePath))
                        {
                            File.Delete(localFilePath);
                        }

                        _updateManager.PrepareUpdate(localFilePath);

                        BackgroundJobManager.StartJob(BackgroundDownloadUpdate, "Downloading update..", false);
                    }
                    else
                    {
                        BackgroundJobManager.UpdateGUIForJobState(
                            "done", 100, false);
                    }
                }
            }
            catch (Exception e)
            {
                BackgroundJobManager.UpdateGUIForJobState(
                    "Failed", 100, false);
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Update failed"));
            }

            BackgroundJobManager.CleanupJob();

            return updateAvailable;
        }



        public void InstallUpdate()
        {
            _installUpdateOnExit = true;

            if (ApplicationExitEvent != null)
            {
                ApplicationExitEvent();
            }
        }


        #endregion

        #region Media Player Methods

        private void MediaPlayerPlayStateChangeHandler(MediaPlayerPlayState state)
        {
            switch (state)
            {
                case MediaPlayerPlayState.Buffering:
                    LogWriter.Debug("MediaPlayer StateChange[Buffering]");

                    if (!_bufferingMessageShown)
                    {
                        _bufferingMessageShown = true;

                        if ((Boolean)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                        {
                            RaiseShowMessageEvent(
                                "Buffering",
                                "Playing preview from a server on the internet. If you experience playback problems then you can get much better playback performance by using the Preload option available in the Tracks menu.",
                                MessageType.Information, MessageButtons.Ok);
                        }
                    }

                    break;
                case MediaPlayerPlayState.Waiting:
                    LogWriter.Debug("MediaPlayer StateChange[Waiting]");
                    break;
                case MediaPlayerPlayState.Reconnecting:
                    LogWriter.Debug("MediaPlayer StateChange[Reconnecting");
                    break;
                case MediaPlayerPlayState.Last:
                    LogWriter.Debug("MediaPlayer StateChange[Last");
                    break;
                case MediaPlayerPlayState.Playing:
                    LogWriter.Debug("MediaPlayer StateChange[Playing]");
                    ResetFastListenTimer();

                    break;
                case MediaPlayerPlayState.Ended:
                    LogWriter.Debug("MediaPlayer StateChange[Ended]");
                    EnablePlayNextTrackTimer(true);
                    break;
                default:
                    LogWriter.Debug("MediaPlayer StateChange Default: ActualState[" + state + "]");
                    break;
            }
        }

        public void MediaPlayerPositionChangeHandler()
        {
            ResetFastListenTimer();
        }

        public void MediaPlayerBufferingStartedHandler()
        {
            LogWriter.Debug("Buffering started");

            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so lock the current track's listen flag");
                _trackFailedToPlay = true;
            }

            if (_fastListenModeEnabled)
            {
                StopFastListenTimer();
            }
        }

        public void MediaPlayerBufferingFinishedHandler()
        {
            LogWriter.Debug("Buffering finished");

            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so unlock the current track's listen flag");
                _trackFailedToPlay = false;
            }

            ResetFastListenTimer();
        }

        public DLL_Track GetPlayingTrack()
        {
            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    return _playlistManager.GetPlayingTrack();
                case TrackListType.Shortlist:
                    return _shortlistManager.GetPlayingTrack();
            }

            return null;
        }

        public void MediaPlayerErrorHandler(MediaPlayerError error)
        {
            if (error.commonError == MediaPlayerCommonError.SourceNotFound)
            {
                var playingTrack = GetPlayingTrack();

                if (playingTrack != null && playingTrack.IsPreloaded())
                {
                    // user deleted the cached preview file?  Recover gracefully by changing it to play remotely
                    LogWriter.Error("MediaPlayer error, failed playing preloaded preview [" + error.sourceURL + "] Message[" + error.errorMessage + "], trying to recover by clearing and playing remotely");
                    playingTrack.UnPreload();
                    //we need to reset the current track as the media player source has now gone
                    _replayCurrentTrackTimer.Enabled = true;
                }

                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    if (error.sourceURL.Equals(ApplicationLogic.EmptyMediaURL) || string.IsNullOrEmpty(error.sourceURL.Trim()))
                    {
                        RaiseShowMessageEvent(
                            "Player Error",
                            "Empty preview URL\n\nThere may be a problem at the source.",
                            MessageType.Error, MessageButtons.Ok);
                    }
                    else
                    {
                        RaiseShowMessageEvent(
                            "Player Error",
                            "Failed playing preview at " + error.sourceURL + "\n\nYou could try preloading the track but this is usually due to a corrupt or missing preview file.",
                            MessageType.Error, MessageButtons.Ok);
                    }
                }

                LogWriter.Error("MediaPlayer error, failed playing preview [" + error.sourceURL + "] Message[" + error.errorMessage + "]");
            }
            else
            {
                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    if (error.errorCode.Equals(-1072885352) || error.errorCode.Equals(-1072885581))
                    {
                        RaiseShowMessageEvent(
                            "Player Error",
                            error.errorMessage + ".\n\nYou must be connected to the internet to play remote previews.",
                            MessageType.Error, MessageButtons.Ok);
                    }
                    else
                    {
                        RaiseShowMessageEvent(
                            "Player Error",
                            "Error [" + error.errorCode + "]\n [" + error.errorMessage + "]\n\nIf this problem persists please contact support@vendor-site.example",
                            MessageType.Error, MessageButtons.Ok);
                    }
                }

                LogWriter.Error("MediaPlayer error, ErrorCode[" + error.errorCode + "] Message[" + error.errorMessage + "] URL[" + error.sourceURL + "]");
            }

            _trackFailedToPlay = true;

            if (!_appSettings.bShowMessageOnPlaybackErrors)
            {
                RaiseShowNotificationMessageEvent(NotificationMessage.General, "Problem with preview source");
                _playNextTrackTimer.Enabled = true;
            }
        }

        public void SetContinuousPlay(MediaPlayer mediaPlayer, Boolean playContinuously)
        {
            mediaPlayer.RemovePlayStateChangeHandler();
            mediaPlayer.RemovePositionChangeHandler();

            if (playContinuously)
            {
                mediaPlayer.PlayStateChangedEvent += MediaPlayerPlayStateChangeHandler;
                mediaPlayer.PositionChangedEvent += MediaPlayerPositionChangeHandler;
            }
        }
        #endregion
    }
}
