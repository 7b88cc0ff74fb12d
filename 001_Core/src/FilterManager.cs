using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// The include and exclude filters on the track fields, persisted through DataAccessManager.
    /// A filter's Key names the field ("artist", "title", "remixer", "label" or "genre", any of a
    /// track's genres), its Value is compared without regard to case, by MatchType "contains" as
    /// a part of the field and by any other MatchType as the whole field. An exclude filter drops
    /// the tracks it matches; an include filter is a follow and keeps them in FilterMode.Include.
    /// </summary>
    public class FilterManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string IncludeFilterType = "include";
        private const string ExcludeFilterType = "exclude";
        private const string ContainsMatchType = "contains";

        public delegate void FilterStartEventHandler();
        public delegate void FilterProgressEventHandler(int progress);
        public delegate void FilterFinishedEventHandler();

        /// <summary>
        /// FilterTracks raises these, unless told not to: start, the percent of tracks done as it
        /// changes, and finish.
        /// </summary>
        public event FilterStartEventHandler FilterStartEvent;
        public event FilterProgressEventHandler FilterProgressEvent;
        public event FilterFinishedEventHandler FilterFinishedEvent;

        private readonly DataAccessManager _dataAccessManager;
        private readonly object _filtersLock = new object();
        private List<DLL_Filter> _filters = new List<DLL_Filter>();

        public FilterManager(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;

            ReloadFilters();
        }

        /// <summary>
        /// Replaces the filters held with those stored.
        /// </summary>
        public void ReloadFilters()
        {
            var filters = _dataAccessManager.LoadFilters();

            lock (_filtersLock)
            {
                _filters = filters ?? new List<DLL_Filter>();
            }

            LogWriter.Debug("[" + _filters.Count + "] filters loaded");
        }

        /// <summary>
        /// Stores the filters held.
        /// </summary>
        public void Persist()
        {
            _dataAccessManager.SaveFilters(GetFilters());
        }

        public List<DLL_Filter> GetFilters()
        {
            lock (_filtersLock)
            {
                return new List<DLL_Filter>(_filters);
            }
        }

        /// <summary>
        /// The follows on this field: its include filters. An artist or label filtered out is
        /// not followed.
        /// </summary>
        public List<DLL_Filter> GetFiltersByKey(string key)
        {
            lock (_filtersLock)
            {
                return _filters.FindAll(filter => SameText(filter.Key, key) && SameText(filter.FilterType, IncludeFilterType));
            }
        }

        public bool HasIncludeFilters()
        {
            lock (_filtersLock)
            {
                return _filters.Exists(filter => SameText(filter.FilterType, IncludeFilterType));
            }
        }

        /// <summary>
        /// True when a filter with the same key, type, value and match type is held.
        /// </summary>
        public bool FilterExists(DLL_Filter filter)
        {
            lock (_filtersLock)
            {
                return _filters.Exists(heldFilter => SameFilter(heldFilter, filter));
            }
        }

        /// <summary>
        /// Adds the filter unless it is held already; with persist the filters are stored.
        /// </summary>
        public void AddFilter(DLL_Filter filter, bool persist)
        {
            AddFilters(new List<DLL_Filter> { filter }, persist);
        }

        public void AddFilters(List<DLL_Filter> filters, bool persist)
        {
            lock (_filtersLock)
            {
                foreach (var filter in filters)
                {
                    if (!_filters.Exists(heldFilter => SameFilter(heldFilter, filter)))
                    {
                        _filters.Add(filter);
                    }
                }
            }

            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// Replaces each held filter that has the key and value of one given with that one.
        /// </summary>
        public void UpdateFilters(List<DLL_Filter> filters, bool persist)
        {
            lock (_filtersLock)
            {
                foreach (var filter in filters)
                {
                    for (var i = 0; i < _filters.Count; i++)
                    {
                        if (SameText(_filters[i].Key, filter.Key) && SameText(_filters[i].Value, filter.Value))
                        {
                            _filters[i] = filter;
                        }
                    }
                }
            }

            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// Removes every filter.
        /// </summary>
        public void RemoveFilters(bool persist)
        {
            lock (_filtersLock)
            {
                _filters.Clear();
            }

            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// Removes the held filters that have the key, type, value and match type of one given.
        /// </summary>
        public void RemoveFilters(List<DLL_Filter> filters, bool persist)
        {
            lock (_filtersLock)
            {
                _filters.RemoveAll(heldFilter => filters.Exists(filter => SameFilter(heldFilter, filter)));
            }

            if (persist)
            {
                Persist();
            }
        }

        /// <summary>
        /// True when the track stays under this one filter: an include filter must match it, an
        /// exclude filter must not.
        /// </summary>
        public bool TrackPassesThroughFilter(DLL_Track track, DLL_Filter filter)
        {
            if (SameText(filter.FilterType, IncludeFilterType))
            {
                return FilterMatchesTrack(filter, track);
            }

            return !FilterMatchesTrack(filter, track);
        }

        /// <summary>
        /// The tracks that no exclude filter matches; in FilterMode.Include only those of them
        /// that an include filter also matches. Raises the filter events unless suppressEvents.
        /// </summary>
        public List<DLL_Track> FilterTracks(List<DLL_Track> tracks, FilterMode filterMode, bool suppressEvents)
        {
            var filters = GetFilters();
            var excludeFilters = filters.FindAll(filter => SameText(filter.FilterType, ExcludeFilterType));
            var includeFilters = filters.FindAll(filter => SameText(filter.FilterType, IncludeFilterType));
            var tracksPassed = new List<DLL_Track>();
            var lastProgress = 0;

            if (!suppressEvents && FilterStartEvent != null)
            {
                FilterStartEvent();
            }

            for (var i = 0; i < tracks.Count; i++)
            {
                var track = tracks[i];

                if (!excludeFilters.Exists(filter => FilterMatchesTrack(filter, track)) &&
                    (filterMode == FilterMode.Exclude || includeFilters.Exists(filter => FilterMatchesTrack(filter, track))))
                {
                    tracksPassed.Add(track);
                }

                var progress = JobProgressHelper.CalculatePercentCompleteForCurrentTask(tracks.Count, i + 1);

                if (progress != lastProgress)
                {
                    lastProgress = progress;

                    if (!suppressEvents && FilterProgressEvent != null)
                    {
                        FilterProgressEvent(progress);
                    }
                }
            }

            if (!suppressEvents && FilterFinishedEvent != null)
            {
                FilterFinishedEvent();
            }

            LogWriter.Debug("Filtering [" + filterMode + "] kept [" + tracksPassed.Count + "] of [" + tracks.Count + "] tracks");

            return tracksPassed;
        }

        private static bool FilterMatchesTrack(DLL_Filter filter, DLL_Track track)
        {
            if (String.IsNullOrEmpty(filter.Value))
            {
                return false;
            }

            foreach (var fieldValue in GetFieldValues(track, filter.Key))
            {
                if (String.IsNullOrEmpty(fieldValue))
                {
                    continue;
                }

                if (SameText(filter.MatchType, ContainsMatchType))
                {
                    if (fieldValue.IndexOf(filter.Value, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                else if (SameText(fieldValue.Trim(), filter.Value.Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        private static List<string> GetFieldValues(DLL_Track track, string key)
        {
            switch ((key ?? "").ToLowerInvariant())
            {
                case "artist":
                    return new List<string> { track.Artist };
                case "title":
                    return new List<string> { track.Title };
                case "remixer":
                    return new List<string> { track.Remixer };
                case "label":
                    return new List<string> { track.PublishingLabel };
                case "genre":
                    return track.Genres ?? new List<string>();
                default:
                    return new List<string>();
            }
        }

        private static bool SameFilter(DLL_Filter first, DLL_Filter second)
        {
            return SameText(first.Key, second.Key) && SameText(first.FilterType, second.FilterType) &&
                   SameText(first.Value, second.Value) && SameText(first.MatchType, second.MatchType);
        }

        private static bool SameText(string first, string second)
        {
            return String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
