using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using APICommon.ActionTracking;
using log4net;

namespace Core
{
    /// <summary>
    /// The registry of the stores' datasources. It walks them chunk by chunk for get-latest, picks
    /// the ones to search, recheck prices and get charts from, prices tracks across them, and holds
    /// the user's datasource settings, suppressed genres and last fetch times, which it stores
    /// through DataAccessManager.
    /// </summary>
    public class DatasourceManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string UseWhenSearchingKey = "UseWhenSearching";
        private const string UseWhenRecheckingPricesKey = "UseWhenRecheckingPrices";

        private readonly List<TrackDatasource> _datasources;
        private readonly DataAccessManager _dataAccessManager;

        private SerializableDictionary<string, SerializableDictionary<string, bool>> _datasourceSettings;
        private SerializableDictionary<string, SerializableDictionary<string, bool>> _supressedGenres;
        private SerializableDictionary<string, DateTime> _lastFetchTimes;
        private int _defaultFetchDays;

        // The get-latest walk: the datasources taking part and the one the cursor is on.
        private List<TrackDatasource> _getLatestDatasources = new List<TrackDatasource>();
        private int _datasourceCursor;
        private TrackDatasource _currentDatasource;

        public DatasourceManager(List<TrackDatasource> datasources, DataAccessManager dataAccessManager, DLL_Settings settings)
        {
            _datasources = datasources;
            _dataAccessManager = dataAccessManager;
            _defaultFetchDays = (int)settings.DefaultFetchTimespan.TotalDays;
            ReloadLastFetchTimes();
            ReloadSupressedGenres();
            ReloadDatasourceSettings();
            LogWriter.Info("[" + _datasources.Count + "] datasources registered");
        }

        #region Registry

        public List<TrackDatasource> GetAllRegisteredDatasources()
        {
            return new List<TrackDatasource>(_datasources);
        }

        /// <summary>
        /// Null when no datasource has this name.
        /// </summary>
        public TrackDatasource GetRegisteredDatasourceByName(string name)
        {
            return _datasources.Find(d => d.GetName().Equals(name));
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForGetLatest()
        {
            return _datasources.FindAll(d => d.CanGetLatest);
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForSearching()
        {
            return _datasources.FindAll(d => d.UseForSearching());
        }

        /// <summary>
        /// The datasources that can recheck prices; with onlyUsersChoice, only those the user
        /// has on for it.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForRecheckingPrices(bool onlyUsersChoice)
        {
            return _datasources.FindAll(d => onlyUsersChoice ? d.UseForRecheckingPrices() : d.CanRecheckPrices);
        }

        public List<TrackDatasource> GetFindFriendlyRegisteredDatasources()
        {
            return _datasources.FindAll(d => d.FindFriendly);
        }

        /// <summary>
        /// The named stores that have charts, in the order they are registered.
        /// </summary>
        public List<TrackDatasource> GetActiveDatasourcesForGetCharts(List<string> storeNames)
        {
            return _datasources.FindAll(d => storeNames.Contains(d.GetName()) && d.Configuration != null && d.Configuration.CanGetCharts && d.Configuration.BaseChartURLs != null && d.Configuration.BaseChartURLs.Count > 0);
        }

        /// <summary>
        /// Each store's name with where its configuration came from.
        /// </summary>
        public Dictionary<string, string> GetConfigurationVersionInformation()
        {
            var versions = new Dictionary<string, string>();
            foreach (var datasource in _datasources)
            {
                versions[datasource.GetName()] = TrackDatasourceConfiguration.TrackDatasourceConfigFactory.GetConfigurationVersion(datasource.GetName());
            }
            return versions;
        }

        public void SetGeoLocationOnDatasources(string geoLocationCountryCode)
        {
            foreach (var datasource in _datasources)
            {
                datasource.SetGeoLocation(geoLocationCountryCode);
            }
        }

        #endregion Registry

        #region Get latest

        /// <summary>
        /// The chunks (one per genre URL) of every store that has a genre on.
        /// </summary>
        public int GetTotalDataChunks()
        {
            var total = 0;
            foreach (var datasource in GetRegisteredDatasourcesForGetLatest())
            {
                if (datasource.GetUnsupressedGenres().Count > 0)
                {
                    total += datasource.GetTotalDataChunks();
                }
            }
            return total;
        }

        public void ResetAllCursors()
        {
            _getLatestDatasources = GetRegisteredDatasourcesForGetLatest();
            foreach (var datasource in _getLatestDatasources)
            {
                datasource.Initialise();
                datasource.ResetCursor();
                datasource.ErrorsEncountered = false;
            }
            _datasourceCursor = 0;
            _currentDatasource = null;
        }

        /// <summary>
        /// Moves the cursor past the stores that have nothing left to fetch.
        /// </summary>
        public bool ChunksToFetch()
        {
            while (_datasourceCursor < _getLatestDatasources.Count && !_getLatestDatasources[_datasourceCursor].ChunksToFetch())
            {
                _datasourceCursor++;
            }
            return _datasourceCursor < _getLatestDatasources.Count;
        }

        /// <summary>
        /// Fetches the next page of the current store's current genre. The tracks go back to the
        /// given number of days, or when that is -1 to the store's last fetch (the default fetch
        /// days when it has none). When a store's last chunk is done, its fetch time is recorded,
        /// except for a fetch of followed artists only, which leaves the new tracks of the others
        /// for the next get-latest.
        /// </summary>
        public List<DLL_Track> GetNextChunk(FilterMode filterMode, int daysFrom)
        {
            if (!ChunksToFetch())
            {
                return new List<DLL_Track>();
            }
            _currentDatasource = _getLatestDatasources[_datasourceCursor];
            var name = _currentDatasource.GetName();
            var toDate = DateTime.Now;
            DateTime fromDate;
            if (daysFrom > -1)
            {
                fromDate = toDate.AddDays(-daysFrom);
            }
            else if (_lastFetchTimes.ContainsKey(name))
            {
                fromDate = _lastFetchTimes[name];
            }
            else
            {
                fromDate = toDate.AddDays(-_defaultFetchDays);
            }
            if (ApplicationLogic.MaxGetLatestDays > 0 && fromDate < toDate.AddDays(-ApplicationLogic.MaxGetLatestDays))
            {
                fromDate = toDate.AddDays(-ApplicationLogic.MaxGetLatestDays);
            }
            LogWriter.Info("Fetching [" + name + "] genre [" + _currentDatasource.GetCurrentGenre() + "] from [" + fromDate + "]");

            var tracks = _currentDatasource.GetTrackDataChunk(fromDate, toDate);

            if (!_currentDatasource.ChunksToFetch() && filterMode == FilterMode.Exclude)
            {
                _lastFetchTimes[name] = toDate;
                _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
            }
            return tracks;
        }

        public string GetCurrentDatasourceName()
        {
            return _currentDatasource != null ? _currentDatasource.GetName() : "";
        }

        public bool CurrentDatasourceRequiresFollow()
        {
            return _currentDatasource != null && _currentDatasource.FollowRequired();
        }

        /// <summary>
        /// Whether the genre just fetched has another page.
        /// </summary>
        public bool GenreHasMore()
        {
            return _currentDatasource != null && _currentDatasource.GenreHasMore();
        }

        public bool ResolveExtendedTrackDataUsingCurrentDatasource(DLL_Track track)
        {
            return _currentDatasource != null && ResolveExtendedTrackData(_currentDatasource, track);
        }

        #endregion Get latest

        #region Prices and links

        /// <summary>
        /// The track's price, in the wanted format or with no format given, that costs least in
        /// the currency once tax, the lossless charge and the exchange rate are applied; null when
        /// it has none.
        /// With onlyUsersChoice only the stores the user has on for rechecking prices count.
        /// </summary>
        public DLL_TrackPrice GetCheapestAccuratePrice(DLL_Track track, bool lossless, string currencyCode, bool onlyUsersChoice)
        {
            DLL_TrackPrice cheapest = null;
            var cheapestAccurate = double.MaxValue;
            foreach (var price in track.Prices)
            {
                var datasource = GetRegisteredDatasourceByName(price.Source);
                if (datasource == null || (onlyUsersChoice && !datasource.UseForRecheckingPrices()))
                {
                    continue;
                }
                if (!String.IsNullOrEmpty(price.Format) && !Utils.TrackFormatMatches(price.Format, lossless, true))
                {
                    continue;
                }
                var accurate = datasource.BuildAccuratePrice(price, lossless, currencyCode);
                if (accurate < cheapestAccurate)
                {
                    cheapestAccurate = accurate;
                    cheapest = price;
                }
            }
            return cheapest;
        }

        /// <summary>
        /// "Store,£1.23" for the price in the currency; null when its store is not registered.
        /// </summary>
        public string BuildAccuratePriceString(DLL_TrackPrice price, bool lossless, string currencyCode)
        {
            var datasource = GetRegisteredDatasourceByName(price.Source);
            return datasource != null ? datasource.BuildAccuratePriceString(price, lossless, currencyCode) : null;
        }

        public string BuildSeeItOnURL(DLL_TrackSource trackSource)
        {
            var datasource = GetRegisteredDatasourceByName(trackSource.Source);
            return datasource != null ? datasource.BuildSeeItOnURL(trackSource.URL) : trackSource.URL;
        }

        /// <summary>
        /// Saves the cover through the track's store (which may have to read it from the track's
        /// page first); the saved file's path, or null.
        /// </summary>
        public string DownloadCoverArt(DLL_Track track, string pathWithoutExtension)
        {
            var datasource = GetDatasourceForTrack(track);
            if (datasource != null)
            {
                return datasource.DownloadTrackCoverArt(track, pathWithoutExtension);
            }
            return ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, pathWithoutExtension);
        }

        #endregion Prices and links

        #region Previews

        /// <summary>
        /// A preview URL needs resolving when it does not name a playable file, as the stores
        /// that must follow a track's page for extra data leave it.
        /// </summary>
        public static bool UrlNeedsResolving(string previewUrl)
        {
            return !String.IsNullOrEmpty(previewUrl) && !StringHelper.MediaIsValidPreview(previewUrl);
        }

        /// <summary>
        /// No store's previews carry a session: the configurations have no setting for one, so
        /// the URL is played as it is.
        /// </summary>
        public static string GetSessionPreviewUrl(string previewUrl)
        {
            return previewUrl;
        }

        public bool TrackPreviewUrlNeedsSession(DLL_Track track)
        {
            return false;
        }

        public bool TrackPreviewUrlNeedsResolving(DLL_Track track)
        {
            if (track.IsPreloaded() || !UrlNeedsResolving(track.PreviewURL))
            {
                return false;
            }
            var datasource = GetDatasourceForTrack(track);
            return datasource != null && datasource.FollowRequired();
        }

        /// <summary>
        /// Lets the track's store fill in what its listing left out; false when it has no
        /// store or the store could not be reached.
        /// </summary>
        public bool ResolveExtendedTrackData(DLL_Track track)
        {
            var datasource = GetDatasourceForTrack(track);
            return datasource != null && ResolveExtendedTrackData(datasource, track);
        }

        /// <summary>
        /// The store whose domain the preview is served from (any subdomain of it); null when none.
        /// </summary>
        public TrackDatasource GetDatasourceFromPreviewURL(string previewUrl)
        {
            var previewHost = GetHostWithoutWww(previewUrl);
            if (previewHost == null)
            {
                return null;
            }
            foreach (var datasource in _datasources)
            {
                var storeHost = GetHostWithoutWww(datasource.BaseDatasourceDomain);
                if (storeHost != null && (previewHost.Equals(storeHost) || previewHost.EndsWith("." + storeHost)))
                {
                    return datasource;
                }
            }
            return null;
        }

        /// <summary>
        /// The size previews are cut to once preloaded; 0, no limit, as no store sends more than
        /// its preview.
        /// </summary>
        public long GetMaxPreviewSizeFromPreviewURL(string previewUrl)
        {
            return 0;
        }

        private static bool ResolveExtendedTrackData(TrackDatasource datasource, DLL_Track track)
        {
            try
            {
                return datasource.ResolveExtendedTrackData(track);
            }
            catch (ContentFetchException e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "[" + datasource.GetName() + "] Failed resolving track data", false));
                return false;
            }
        }

        private static string GetHostWithoutWww(string url)
        {
            Uri uri;
            if (String.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return null;
            }
            var host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        /// <summary>
        /// The first registered store among the track's sources, else the one serving its preview.
        /// </summary>
        private TrackDatasource GetDatasourceForTrack(DLL_Track track)
        {
            foreach (var source in track.Sources)
            {
                var datasource = GetRegisteredDatasourceByName(source.Source);
                if (datasource != null)
                {
                    return datasource;
                }
            }
            return GetDatasourceFromPreviewURL(track.PreviewURL);
        }

        #endregion Previews

        #region User settings

        /// <summary>
        /// Store name to "UseWhenSearching" and "UseWhenRecheckingPrices"; every registered store
        /// has both.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            return _datasourceSettings;
        }

        /// <summary>
        /// Store name to genre key to whether the genre is off; every genre of every registered
        /// store has an entry.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenres()
        {
            return _supressedGenres;
        }

        public SerializableDictionary<string, DateTime> GetLastFetchTimes()
        {
            return _lastFetchTimes;
        }

        public void SetDatasourceUserSettings(DatasourceUserSettings settings)
        {
            if (settings.DatasourceSettings != null)
            {
                _datasourceSettings = settings.DatasourceSettings;
                ApplyDatasourceSettings();
                _dataAccessManager.SaveDatasourceSettings(_datasourceSettings);
            }
            if (settings.SuppressedGenres != null)
            {
                _supressedGenres = settings.SuppressedGenres;
                ApplySupressedGenres();
                _dataAccessManager.SaveSupressedGenres(_supressedGenres);
            }
        }

        public void SetDefaultFetchDays(int days)
        {
            _defaultFetchDays = days;
        }

        public void ClearLastFetchTimes()
        {
            _lastFetchTimes.Clear();
            _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
        }

        public void ReloadLastFetchTimes()
        {
            _lastFetchTimes = _dataAccessManager.LoadLastFetchTimes();
        }

        public void ReloadSupressedGenres()
        {
            _supressedGenres = _dataAccessManager.LoadSupressedGenres();
            ApplySupressedGenres();
        }

        public void ReloadDatasourceSettings()
        {
            _datasourceSettings = _dataAccessManager.LoadDatasourceSettings();
            ApplyDatasourceSettings();
        }

        public void Persist()
        {
            _dataAccessManager.SaveDatasourceSettings(_datasourceSettings);
            _dataAccessManager.SaveSupressedGenres(_supressedGenres);
            _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
        }

        /// <summary>
        /// Fills in the stores missing from the settings (on where the store can) and hands each
        /// store its own.
        /// </summary>
        private void ApplyDatasourceSettings()
        {
            foreach (var datasource in _datasources)
            {
                SerializableDictionary<string, bool> settings;
                if (!_datasourceSettings.TryGetValue(datasource.GetName(), out settings))
                {
                    settings = new SerializableDictionary<string, bool>();
                    _datasourceSettings[datasource.GetName()] = settings;
                }
                if (!settings.ContainsKey(UseWhenSearchingKey))
                {
                    settings[UseWhenSearchingKey] = datasource.CanSearch;
                }
                if (!settings.ContainsKey(UseWhenRecheckingPricesKey))
                {
                    settings[UseWhenRecheckingPricesKey] = datasource.CanRecheckPrices;
                }
                datasource.SetUseWhenSearching(settings[UseWhenSearchingKey]);
                datasource.SetUseWhenRecheckingPrices(settings[UseWhenRecheckingPricesKey]);
            }
        }

        /// <summary>
        /// Fills in the genres missing from the suppressed list (on), hands each store its list
        /// and rebuilds its genre URLs.
        /// </summary>
        private void ApplySupressedGenres()
        {
            foreach (var datasource in _datasources)
            {
                SerializableDictionary<string, bool> supressed;
                if (!_supressedGenres.TryGetValue(datasource.GetName(), out supressed))
                {
                    supressed = new SerializableDictionary<string, bool>();
                    _supressedGenres[datasource.GetName()] = supressed;
                }
                foreach (var genreKey in datasource.GetAllGenres().Keys)
                {
                    if (!supressed.ContainsKey(genreKey))
                    {
                        supressed[genreKey] = false;
                    }
                }
                datasource.SetSupressedGenres(supressed);
                datasource.Initialise();
            }
        }

        #endregion User settings
    }
}
