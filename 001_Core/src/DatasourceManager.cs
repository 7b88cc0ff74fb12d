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
    public class DatasourceManager
    {
        public DatasourceManager(List<TrackDatasource> datasources, DataAccessManager dataAccessManager, DLL_Settings settings) { }
        public static string GetSessionPreviewUrl(string previewUrl) { throw new NotImplementedException(); }
        public static bool UrlNeedsResolving(string previewUrl) { throw new NotImplementedException(); }
        public string BuildAccuratePriceString(DLL_TrackPrice price, bool lossless, string currencyCode) { throw new NotImplementedException(); }
        public string BuildSeeItOnURL(DLL_TrackSource trackSource) { throw new NotImplementedException(); }
        public bool ChunksToFetch() { throw new NotImplementedException(); }
        public void ClearLastFetchTimes() { throw new NotImplementedException(); }
        public bool CurrentDatasourceRequiresFollow() { throw new NotImplementedException(); }
        public string DownloadCoverArt(DLL_Track track, string pathWithoutExtension) { throw new NotImplementedException(); }
        public bool GenreHasMore() { throw new NotImplementedException(); }
        public List<TrackDatasource> GetActiveDatasourcesForGetCharts(List<string> storeNames) { throw new NotImplementedException(); }
        public List<TrackDatasource> GetAllRegisteredDatasources() { throw new NotImplementedException(); }
        public DLL_TrackPrice GetCheapestAccuratePrice(DLL_Track track, bool lossless, string currencyCode, bool unknownFlag) { throw new NotImplementedException(); }
        public Dictionary<string, string> GetConfigurationVersionInformation() { throw new NotImplementedException(); }
        public string GetCurrentDatasourceName() { throw new NotImplementedException(); }
        public TrackDatasource GetDatasourceFromPreviewURL(string previewUrl) { throw new NotImplementedException(); }
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings() { throw new NotImplementedException(); }
        public List<TrackDatasource> GetFindFriendlyRegisteredDatasources() { throw new NotImplementedException(); }
        public SerializableDictionary<string, DateTime> GetLastFetchTimes() { throw new NotImplementedException(); }
        public long GetMaxPreviewSizeFromPreviewURL(string previewUrl) { throw new NotImplementedException(); }
        public List<DLL_Track> GetNextChunk(FilterMode filterMode, int daysFrom) { throw new NotImplementedException(); }
        public TrackDatasource GetRegisteredDatasourceByName(string name) { throw new NotImplementedException(); }
        public List<TrackDatasource> GetRegisteredDatasourcesForGetLatest() { throw new NotImplementedException(); }
        public List<TrackDatasource> GetRegisteredDatasourcesForRecheckingPrices(bool unknownFlag) { throw new NotImplementedException(); }
        public List<TrackDatasource> GetRegisteredDatasourcesForSearching() { throw new NotImplementedException(); }
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenres() { throw new NotImplementedException(); }
        public int GetTotalDataChunks() { throw new NotImplementedException(); }
        public void Persist() { throw new NotImplementedException(); }
        public void ReloadDatasourceSettings() { throw new NotImplementedException(); }
        public void ReloadLastFetchTimes() { throw new NotImplementedException(); }
        public void ReloadSupressedGenres() { throw new NotImplementedException(); }
        public void ResetAllCursors() { throw new NotImplementedException(); }
        public bool ResolveExtendedTrackData(DLL_Track track) { throw new NotImplementedException(); }
        public bool ResolveExtendedTrackDataUsingCurrentDatasource(DLL_Track track) { throw new NotImplementedException(); }
        public void SetDatasourceUserSettings(DatasourceUserSettings settings) { throw new NotImplementedException(); }
        public void SetDefaultFetchDays(int days) { throw new NotImplementedException(); }
        public void SetGeoLocationOnDatasources(string geoLocationCountryCode) { throw new NotImplementedException(); }
        public bool TrackPreviewUrlNeedsResolving(DLL_Track track) { throw new NotImplementedException(); }
        public bool TrackPreviewUrlNeedsSession(DLL_Track track) { throw new NotImplementedException(); }
    }
}
