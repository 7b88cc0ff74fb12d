using System.Collections.Generic;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Where each track field is found on a store's listing page (HTML) or in its response (JSON).
    /// </summary>
    public class TrackDataHtmlScrapeConfig
    {
        /// <summary>
        /// XPath of the element that holds one track (HTML stores).
        /// </summary>
        public string RootTracksElementXPath { get; set; }

        /// <summary>
        /// Path of the track items (JSON stores).
        /// </summary>
        public TrackDataItemConfig RootTracksPath { get; set; }

        /// <summary>
        /// A track item matching one of these ends the listing.
        /// </summary>
        public List<TrackDataItemConfig> StopMarkers { get; set; }
        public TrackDataItemConfig EmbeddedSourceData { get; set; }
        public TrackDataItemConfig VariousArtistsIdentifier { get; set; }

        public TrackDataItemConfig Title { get; set; }
        public TrackDataItemConfig MixName { get; set; }
        public TrackDataItemConfig Artist { get; set; }
        public TrackDataItemConfig Remixer { get; set; }
        public TrackDataItemConfig PublishingLabel { get; set; }
        public TrackDataItemConfig FromReleaseTitle { get; set; }
        public TrackDataItemConfig CatalogueNumber { get; set; }
        public TrackDataItemConfig Genres { get; set; }
        public TrackDataItemConfig ReleaseDate { get; set; }
        public TrackDataItemConfig Bpm { get; set; }
        public TrackDataItemConfig Price { get; set; }
        public TrackDataItemConfig PreviewUrl { get; set; }
        public TrackDataItemConfig CoverUrl { get; set; }
        public TrackDataItemConfig MoreInfoUrl { get; set; }
        public TrackDataItemConfig NextPageUrl { get; set; }
    }
}
