using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// The tags written into a downloaded audio file by ApplicationLogic.TagFile, taken from the
    /// shortlist track it was bought for. Null or empty values are left out; CoverArtPath is a
    /// local image file.
    /// </summary>
    public class TrackTAGS
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Remixer { get; set; }
        public string Album { get; set; }
        public string PublishingLabel { get; set; }
        public List<string> Genres { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int Bpm { get; set; }
        public string CoverArtPath { get; set; }
    }
}
