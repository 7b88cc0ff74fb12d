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
    public class FilterManager
    {
        public FilterManager(DataAccessManager dataAccessManager) { }
        public delegate void FilterStartEventHandler();
        public delegate void FilterProgressEventHandler(int progress);
        public delegate void FilterFinishedEventHandler();
        public event FilterStartEventHandler FilterStartEvent;
        public event FilterProgressEventHandler FilterProgressEvent;
        public event FilterFinishedEventHandler FilterFinishedEvent;
        public void AddFilter(DLL_Filter filter, bool persist) { throw new NotImplementedException(); }
        public void AddFilters(List<DLL_Filter> filters, bool persist) { throw new NotImplementedException(); }
        public bool FilterExists(DLL_Filter filter) { throw new NotImplementedException(); }
        public List<DLL_Track> FilterTracks(List<DLL_Track> tracks, FilterMode filterMode, bool unknownFlag) { throw new NotImplementedException(); }
        public List<DLL_Filter> GetFilters() { throw new NotImplementedException(); }
        public List<DLL_Filter> GetFiltersByKey(string key) { throw new NotImplementedException(); }
        public bool HasIncludeFilters() { throw new NotImplementedException(); }
        public void Persist() { throw new NotImplementedException(); }
        public void ReloadFilters() { throw new NotImplementedException(); }
        public void RemoveFilters(bool persist) { throw new NotImplementedException(); }
        public void RemoveFilters(List<DLL_Filter> filters, bool persist) { throw new NotImplementedException(); }
        public bool TrackPassesThroughFilter(DLL_Track track, DLL_Filter filter) { throw new NotImplementedException(); }
        public void UpdateFilters(List<DLL_Filter> filters, bool persist) { throw new NotImplementedException(); }
    }
}
