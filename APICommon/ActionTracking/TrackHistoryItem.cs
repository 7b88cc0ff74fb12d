using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// A track in the listening history: title and artists in history format.
    /// </summary>
    public class TrackHistoryItem
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public List<string> Artists { get; set; }
        public DateTime DateAdded { get; set; }

        /// <summary>
        /// The artists as one string, as the history is matched against a track's artist string.
        /// Not stored: it is made from Artists.
        /// </summary>
        public string Artist
        {
            get { return string.Join(", ", Artists); }
        }

        public TrackHistoryItem()
        {
            Artists = new List<string>();
        }

        public TrackHistoryItem(long id, string title, DateTime dateAdded) : this()
        {
            Id = id;
            Title = title;
            DateAdded = dateAdded;
        }
    }
}
