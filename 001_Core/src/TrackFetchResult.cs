/*
 * Holds the outcome of reading one page of tracks: the kept tracks, the next page URL if there is
 * one, a raw track count and a flag for a too-old track. Every field is readonly and set by a
 * constructor, and the caller's list itself is kept.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    public class TrackFetchResult
    {
        private readonly string _nextPageUrl;
        private readonly int _rawTracksFound;
        private readonly bool _olderTrackFound;

        private readonly List<DLL_Track> _tracksFound = new List<DLL_Track>();

        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;
            // The raw count is raised to at least the list size: 3 tracks with a raw count of 1
            // give 3, and with a raw count of 7 give 7.
            _rawTracksFound = _tracksFound.Count > noOfRawTracksFound ? _tracksFound.Count : noOfRawTracksFound;
        }

        /// <summary>
        /// Only this overload sets the older-track flag; the other leaves it false.
        /// </summary>
        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound, bool olderTrackFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;
            _olderTrackFound = olderTrackFound;
            _rawTracksFound = _tracksFound.Count > noOfRawTracksFound ? _tracksFound.Count : noOfRawTracksFound;
        }

        public List<DLL_Track> GetTracksFound()
        {
            return _tracksFound;
        }

        public bool OlderTrackFound()
        {
            return _olderTrackFound;
        }

        public bool IsAnotherPageToFetch()
        {
            // Null and empty both mean there is no further page.
            if (_nextPageUrl != null && !_nextPageUrl.Equals(""))
            {
                return true;
            }
            return false;
        }

        public string GetNextPageUrl()
        {
            return _nextPageUrl;
        }

        public int NoOfTracksFound()
        {
            return _tracksFound.Count;
        }

        public int GetNoOfRawTracksFound()
        {
            return _rawTracksFound;
        }
    }
}
