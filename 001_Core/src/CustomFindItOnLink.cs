using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A web search to find a track elsewhere: the search URL is BaseUrl followed by
    /// SearchPattern with __ARTIST__ and __TITLE__ replaced by the track's.
    /// </summary>
    public class CustomFindItOnLink
    {
        public string Name { get; private set; }
        public string BaseUrl { get; private set; }
        public string SearchPattern { get; private set; }

        public CustomFindItOnLink(string name, string baseUrl, string searchPattern)
        {
            Name = name;
            BaseUrl = baseUrl;
            SearchPattern = searchPattern;
        }

        /// <summary>
        /// The search URL for the track, with the search terms URL-encoded.
        /// </summary>
        public string BuildURL(DLL_Track track)
        {
            var searchTerms = SearchPattern.Replace("__ARTIST__", track.Artist ?? "").Replace("__TITLE__", track.Title ?? "").Trim();
            return BaseUrl + Uri.EscapeDataString(searchTerms);
        }
    }
}
