using System.Collections.Generic;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// How one value is read: the path to it (Type says what kind of path), how its parts are
    /// put together (Mask), and what is done to it afterwards.
    /// </summary>
    public class TrackDataItemConfig
    {
        public string Type { get; set; }
        public string ElementPath { get; set; }
        public string AttributeName { get; set; }
        public bool MultiValue { get; set; }
        public string MultiValueSeparator { get; set; }

        /// <summary>
        /// Format string the values read from the comma-separated ElementPath are put into.
        /// </summary>
        public string Mask { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public bool AddAffiliateTag { get; set; }
        public bool SwitchCommaSeparatedNameParts { get; set; }
        public bool DecodeHtmlEntities { get; set; }
        public List<PostProcess> PostProcessing { get; set; }
        public bool CompleteAsUrl { get; set; }
        public bool CompleteAsPerRequestUrl { get; set; }
        public bool CompleteAsCurrentPageUrl { get; set; }
        public string FallbackValue { get; set; }
        public bool UseFullDocumentSource { get; set; }
        public bool UseParentAlbumItemSource { get; set; }
        public bool UseRewrittenParentAlbumItemSource { get; set; }
        public string StopMatch { get; set; }
        public string DateFormat { get; set; }

        /// <summary>
        /// Run on the value after it was read, e.g. to fetch a larger cover from it.
        /// </summary>
        public TrackDataItemConfig PostScrapeAction { get; set; }

        /// <summary>
        /// Run only when the value is used, for values that expire (time-limited preview links).
        /// </summary>
        public TrackDataItemConfig DelayedScrape { get; set; }
    }
}
