using System;

namespace APICommon.Common
{
    /// <summary>
    /// What a search asks for: any of artist, title and label. An empty field matches anything.
    /// </summary>
    [Serializable]
    public class SearchCriteria
    {
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Label { get; set; }

        private readonly bool _looseMatch;

        public SearchCriteria(string artist, string title) : this(artist, title, null, true)
        {
        }

        public SearchCriteria(string artist, string title, bool looseMatch) : this(artist, title, null, looseMatch)
        {
        }

        public SearchCriteria(string artist, string title, string label, bool looseMatch)
        {
            Artist = artist;
            Title = title;
            Label = label;
            _looseMatch = looseMatch;
        }

        /// <summary>
        /// Each given field must appear, ignoring case, within the track's field. A loose match
        /// also ignores punctuation and spacing.
        /// </summary>
        public bool LooseMatches(DLL_Track track)
        {
            return FieldMatches(Artist, track.Artist) && FieldMatches(Title, track.Title) && FieldMatches(Label, track.PublishingLabel);
        }

        private bool FieldMatches(string wanted, string actual)
        {
            if (string.IsNullOrEmpty(wanted))
            {
                return true;
            }
            if (actual == null)
            {
                return false;
            }
            return Normalise(actual).Contains(Normalise(wanted));
        }

        private string Normalise(string value)
        {
            return _looseMatch ? TrackComparisonManager.Simplify(value) : value.ToLowerInvariant();
        }
    }
}
