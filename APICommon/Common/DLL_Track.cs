/*
 * Represents a store track with its genres, prices and sources. Every constructor leaves those
 * three lists non-null and sets AvailableAsTrack to true. The full constructor chains to the
 * parameterless one and replaces a list only when it is given a non-null one. AddPrice replaces an
 * earlier price for the same source and format, and AddSource an earlier source with the same
 * name. Preview playback prefers the preloaded copy, a file path that UnPreload deletes and then
 * clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace APICommon.Common
{
    /// <summary>
    /// A track as the stores describe it, with its prices and the stores that carry it.
    /// </summary>
    [Serializable]
    public class DLL_Track
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Remixer { get; set; }
        public string PublishingLabel { get; set; }
        public List<string> Genres { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string PreviewURL { get; set; }
        public string PreloadedPreviewURL { get; set; }
        public string CoverURL { get; set; }
        public string FromReleaseTitle { get; set; }
        public int Bpm { get; set; }
        public bool Listened { get; set; }
        public bool AvailableAsTrack { get; set; }
        public bool AvailableAsStem { get; set; }
        public List<DLL_TrackPrice> Prices { get; set; }
        public List<DLL_TrackSource> Sources { get; set; }

        public DLL_Track()
        {
            Genres = new List<string>();
            Prices = new List<DLL_TrackPrice>();
            Sources = new List<DLL_TrackSource>();
            // Every constructor reaches this line, so AvailableAsTrack starts true while Listened
            // and AvailableAsStem start false.
            AvailableAsTrack = true;
        }

        /// <summary>
        /// The array is copied into a new list. There is no preloaded preview, prices, sources or
        /// Bpm, and Listened is false.
        /// </summary>
        public DLL_Track(string title, string artist, string remixer, string publishingLabel, string[] genres, DateTime releaseDate, string previewURL, string coverURL)
            : this(title, artist, remixer, publishingLabel, genres == null ? null : new List<string>(genres), releaseDate, previewURL, null, null, coverURL, false, null)
        {
        }

        public DLL_Track(string title, string artist, string remixer, string publishingLabel, List<string> genres, DateTime releaseDate, string previewURL, string preloadedPreviewURL, List<DLL_TrackPrice> prices, string coverURL, bool listened, List<DLL_TrackSource> sources)
            : this()
        {
            Title = title;
            Artist = artist;
            Remixer = remixer;
            PublishingLabel = publishingLabel;
            // The caller's list is stored itself, not copied, so later changes to it show in the
            // track.
            if (genres != null) { Genres = genres; }
            ReleaseDate = releaseDate;
            PreviewURL = previewURL;
            PreloadedPreviewURL = preloadedPreviewURL;
            if (prices != null) { Prices = prices; }
            CoverURL = coverURL;
            Listened = listened;
            if (sources != null) { Sources = sources; }
        }

        /// <summary>
        /// A price from a source replaces that source's earlier price of the same format.
        /// </summary>
        public void AddPrice(DLL_TrackPrice price)
        {
            // Format is compared with ==, so two null formats match. Example: with MP3 and WAV
            // prices from S, adding a new S MP3 price leaves WAV and the new MP3.
            Prices.RemoveAll(p => p.Source == price.Source && p.Format == price.Format);
            Prices.Add(price);
        }

        public void AddPrice(string source, string currency, double price)
        {
            // This overload leaves Format null, so it replaces only the source's other null-format
            // price.
            AddPrice(new DLL_TrackPrice(source, currency, price));
        }

        public void AddPrice(string source, PriceData priceData)
        {
            // CurrencyIndicator is not copied. A Price of -1 from PriceData's parameterless
            // constructor is copied unchanged.
            AddPrice(new DLL_TrackPrice(source, priceData.CurrencyCode, priceData.Price) { Format = priceData.Format, CatNumber = priceData.CatNumber });
        }

        /// <summary>
        /// One source entry per store: a later URL for the same store replaces the earlier one.
        /// </summary>
        public void AddSource(string source, string url)
        {
            // An existing entry is updated in place, so it keeps its position in Sources.
            var existing = GetSourceForSourceName(source);
            if (existing != null)
            {
                existing.URL = url;
                return;
            }
            Sources.Add(new DLL_TrackSource(source, url));
        }

        public DLL_TrackSource GetSourceForSourceName(string sourceName)
        {
            // Names are compared exactly, case included. The first match is returned, or null if
            // there is none.
            return Sources.Find(s => s.Source == sourceName);
        }

        public bool IsPreloaded()
        {
            return !string.IsNullOrEmpty(PreloadedPreviewURL);
        }

        /// <summary>
        /// The preloaded copy when there is one, else the store's preview.
        /// </summary>
        public string GetPreviewURL()
        {
            return IsPreloaded() ? PreloadedPreviewURL : PreviewURL;
        }

        public void CleanupPreloadedPreviewFile()
        {
            // PreloadedPreviewURL is used as a file path. If no file exists there, nothing is
            // deleted.
            if (IsPreloaded() && File.Exists(PreloadedPreviewURL))
            {
                File.Delete(PreloadedPreviewURL);
            }
        }

        public void UnPreload()
        {
            // The file is deleted before the path is cleared, since after clearing it can no
            // longer be found.
            CleanupPreloadedPreviewFile();
            PreloadedPreviewURL = null;
        }

        public bool IsValid()
        {
            // Only title and artist are required; a track with no prices or sources still counts
            // as valid.
            return !string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(Artist);
        }

        public string DumpTrackData()
        {
            var dump = new StringBuilder();
            // Genres are joined without escaping and the date is written as yyyy-MM-dd.
            dump.AppendFormat("Title[{0}] Artist[{1}] Remixer[{2}] Label[{3}] Genres[{4}] Released[{5:yyyy-MM-dd}] Bpm[{6}] Preview[{7}] Cover[{8}] FromRelease[{9}]",
                Title, Artist, Remixer, PublishingLabel, string.Join(",", Genres), ReleaseDate, Bpm, PreviewURL, CoverURL, FromReleaseTitle);
            foreach (var price in Prices)
            {
                // Unlike CommonHelper, the price here is formatted with the current culture.
                dump.AppendFormat(" Price[{0} {1} {2} {3} {4}]", price.Source, price.Currency, price.Price, price.Format, price.CatNumber);
            }
            foreach (var source in Sources)
            {
                dump.AppendFormat(" Source[{0} {1}]", source.Source, source.URL);
            }
            return dump.ToString();
        }
    }
}
