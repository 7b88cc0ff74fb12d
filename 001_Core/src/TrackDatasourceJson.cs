/*
 * Scrapes track listings from a store whose pages return JSON, producing DLL_Track objects with
 * per-format prices plus the next page URL. The configuration constructor copies store settings
 * onto the datasource's properties and keeps the scrape paths in HTMLScrapeConfig.
 * ExtractTrackDataFromResponse reads one page, finds the track array, pulls each field through
 * GetValueFromConfiguredPath and drops items that fail a filter. _trackMoreInfoDocument holds one
 * track's detail-page HTML: it is reset for each item and filled by CacheMoreInfoPageContent,
 * which DownloadTrackCoverArt uses for cover URLs that need a further fetch. GetAddTracksToCartURL
 * builds the add-to-cart link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Text;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace Core
{
    public class TrackDatasourceJson : TrackDatasource
    {
        /// <summary>
        /// Holds the paths for every scraped field. Being readonly, it is assigned only by the
        /// configuration constructor, so instances made with the empty constructor leave it null.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;
        /// <summary>
        /// Root of the HTML detail page last loaded by CacheMoreInfoPageContent. It is cleared for
        /// each track item so that one track's page is never read for the next.
        /// </summary>
        protected HtmlNode _trackMoreInfoDocument;

        internal TrackDatasourceJson()
        {
        }

        /// <summary>
        /// Initializes the Json Track datasource by extracting the datasource configuration 
        /// needed from the raw configuration, supplied.
        /// </summary>
        /// <param name="configuration"></param>
        internal TrackDatasourceJson(TrackDatasourceConfig configuration)
        {
            // The configuration is kept whole because extraction reads GetGenreFromCurrent,
            // AvailableFormats, the format keys and MaxSearchPagesToFetch from it directly.
            Configuration = configuration;

            Genres = configuration.AvailableGenres;
            // AddRange appends, so the configured URLs follow any already in the list rather than
            // replacing them.
            BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            BaseSearchURL = configuration.BaseSearchURL;
            IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            BaseDatasourceDomain = configuration.BaseDatasourceDomain;
            SetNameLabelAndDescription(configuration.Name, configuration.Label, configuration.Description);
            RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            DateFormat = configuration.DateFormat;
            TaxRate = configuration.TaxRate;
            LosslessWeighting = configuration.LosslessWeighting;
            LosslessChargeType = configuration.LosslessChargeType;
            CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            CurrencyDefinitionType = configuration.CurrencyDefinitionType;
            // SHOPPING
            CartRequiresLogin = configuration.CartRequiresLogin;
            CartLoggedInString = configuration.CartLoggedInString;
            CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            CartLoginURL = configuration.CartLoginURL;
            ViewCartURL = configuration.ViewCartURL;
            AddToCartURL = configuration.AddToCartURL;
            AddToCartIsPost = configuration.AddToCartIsPost;
            CartPostContentType = configuration.CartPostContentType;
            AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;
            AddToCartInBrowser = configuration.AddToCartInBrowser;
            AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            AddToCartReferer = configuration.AddToCartReferer;
            SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;
            // HTML parsing
            HTMLScrapeConfig = configuration.HtmlScrapeConfig;
            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;
            UseAffiliateTag = configuration.UseAffiliateTag;
            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            CanUseShoppingCart = configuration.CanUseShoppingCart;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            UserAgent = configuration.UserAgent;
            // The user agent is pushed to ContentFetcher only when one is set, so an empty value
            // keeps whatever agent the fetcher already uses.
            if (!string.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        /// <summary>
        /// Populates and returns a TrackFetchResult from the supplied responseData, extracted from sourceUrl, using this
        /// datasource's html scrape configuration
        /// </summary>
        /// <param name="sourceUrl">URL source of the responseData</param>
        /// <param name="responseData">ResponseData from an http fetch to a data source</param>
        /// <param name="ignoreGenre">whether to ignore genre while searching for tracks</param>
        /// <param name="isSearch">whether this is a search request</param>
        /// <returns></returns>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string responseData, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Debug(string.Format("ExtractTrackDataFromResponse SourceURL[{0}] responseData.length[{1}] ignoreGenre[{2}] isSearch[{3}]",
                sourceUrl, responseData.Length, ignoreGenre, isSearch));

            var jsonData = responseData;

            // With EmbeddedSourceData configured, the JSON text is first pulled out of the
            // response by that path. Otherwise the whole response is taken as JSON.
            if (HTMLScrapeConfig.EmbeddedSourceData != null)
            {
                LogWriter.Debug("Extracting source from embedded data");
                jsonData = GetValueFromConfiguredPath(responseData, HTMLScrapeConfig.EmbeddedSourceData, "Embedded Source Data");
            }

            LogWriter.Debug("Loading JsonValue");
            JsonValue jsonResponseValue;
            try
            {
                // A null extract is parsed as an empty string, which fails and lands in the catch
                // below.
                jsonResponseValue = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(jsonData ?? "")));
            }
            catch (Exception e)
            {
                // A null jsonData is logged with length 0, as it was parsed as an empty string.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("[{0}] Failed loading json value from ResponseLength[{1}] of URL[{2}]",
                    Name, (jsonData ?? "").Length, sourceUrl), false));
                // The fallback is an empty object, so the page gives no tracks and no next page.
                jsonResponseValue = new JsonObject(); // create a blank
            }

            JsonArray jsonTrackItems;
            // Without RootTracksPath the document itself must be an array. An object root makes
            // the cast give null, and then no items are read.
            if (HTMLScrapeConfig.RootTracksPath == null)
            {
                LogWriter.Debug("Loading Track Items from root data");
                jsonTrackItems = jsonResponseValue as JsonArray;
            }
            else
            {
                LogWriter.Debug(string.Format("Loading Track Items from extracted path data JsonData[{0}]", jsonResponseValue.JsonType));
                // With a path, the value found is JSON text that is parsed again. A non-array
                // result casts to null, while a parse failure gives an empty array instead.
                var trackData = GetValueFromConfiguredPath(jsonResponseValue, HTMLScrapeConfig.RootTracksPath, "RootTracks");
                LogWriter.Debug("Got some track data");
                try
                {
                    jsonTrackItems = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(trackData ?? ""))) as JsonArray;
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("[{0}] Failed loading json value from trackData", Name), false));
                    jsonTrackItems = new JsonArray(); // create a blank 
                }
            }
            // Set when a listing item is older than TrackReleaseDateStartThreshold, and handed to
            // BuildNextPageURL together with the item count.
            var targetDateHit = false;
            var tracks = new List<DLL_Track>();
            // Counts every item visited, including those later skipped by filters, and is returned
            // in the result. Items left unread after a stop request are not counted.
            var trackIndex = 0;
            // GetFromUrlCache is emptied once per page, while TrackDataCache is emptied for each
            // item below.
            GetFromUrlCache.Clear();
            LogWriter.Debug("Getting track items");
            if (jsonTrackItems != null)
            {
                LogWriter.Debug("Track items extracted [" + jsonTrackItems.Count + "]");
                for (var jsonTrackIndex = 0; jsonTrackIndex < jsonTrackItems.Count; jsonTrackIndex++)
                {
                    var jsonTrackItem = jsonTrackItems[jsonTrackIndex];
                    // A pending stop ends the loop early, but the next-page URL is still built
                    // from what was read.
                    if (BackgroundJobManager.StopIsPending()) break;
                    _trackMoreInfoDocument = null;    // clear the cache each time through the loop, we only want a single extra page fetch per track..
                    // establish track metadata
                    trackIndex++;
                    TrackDataCache.Clear();
                    // When any stop marker's value equals its StopMatch, only that item is
                    // skipped; the loop does not end, and later items are still processed.
                    if (HTMLScrapeConfig.StopMarkers != null && HTMLScrapeConfig.StopMarkers.Count > 0)
                    {
                        var hasHit = false;
                        foreach (var stopMarker in HTMLScrapeConfig.StopMarkers)
                        {
                            var stopTest = GetValueFromConfiguredPath(jsonTrackItem, stopMarker, "StopMarker");
                            if (stopTest.Equals(stopMarker.StopMatch))
                            {
                                hasHit = true;
                                break;
                            }
                        }
                        if (hasHit) continue;
                    }
                    var title = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Title, "Title");
                    var mixName = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.MixName, "MixName");
                    // The mix name is appended in brackets unless it already has them: "Song" with
                    // "Extended Mix" gives "Song (Extended Mix)", and "(Original Mix)" is appended
                    // as it is. An item with no title is skipped.
                    if (!String.IsNullOrEmpty(title))
                    {
                        if (!String.IsNullOrEmpty(mixName))
                        {
                            title += " ";
                            if (!mixName.StartsWith("(")) title += "(";
                            title += mixName;
                            if (!mixName.EndsWith(")")) title += ")";
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }
                    var artist = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Artist, "Artist");
                    var catNumber = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.CatalogueNumber, "CatNumber");
                    // An empty catalogue number is not yet fatal here. Extraction is tried a
                    // second time after the more-info URL has been read.
                    if (string.IsNullOrEmpty(catNumber))
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting CatNumber for track Title["+title+"] Artist["+artist+"] deferring till after getting the more info url just incase");
                    }
                    var moreInfoUrl = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.MoreInfoUrl, "MoreInfo");
                    //retry CatNumber after the more info url retrieved in case it's there and not on the main track item..
                    if (string.IsNullOrEmpty(catNumber))
                    {
                        catNumber =             // cat number may actually be sourced from the more info page
                            GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.CatalogueNumber, "CatNumber");
                        // An item that still has no catalogue number after the second attempt is
                        // skipped.
                        if (string.IsNullOrEmpty(catNumber))
                        {
                            LogWriter.Error("[" + Name + "] Failed extracting CatNumber on deferred attempt");
                            continue;
                        }
                    }
                    var remixer = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Remixer, "Remixer");
                    var label = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.PublishingLabel, "Label");
                    var fromReleaseTitle = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.FromReleaseTitle, "ReleaseTitle");
                    string[] genres;
                    // With GetGenreFromCurrent, every track is tagged with the genre currently
                    // being fetched. Otherwise the Genres path gives one value, or several when
                    // MultiValue is set.
                    if (Configuration.GetGenreFromCurrent)
                    {
                        genres = new[] { GetCurrentGenre() };
                    }
                    else
                    {
                        genres = HTMLScrapeConfig.Genres.MultiValue
                            ? GetValuesFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Genres, "Genre")
                            : new[] { GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Genres, "Genre") };
                    }
                    var releaseDateStr = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.ReleaseDate, "ReleaseDate");

                    var releaseDate = StringHelper.ConvertStringToDate(releaseDateStr);

                    // DateTime.MinValue marks an unparsable date. Such an item is only logged and
                    // never becomes a track, though it still counts in trackIndex.
                    if (releaseDate == DateTime.MinValue)
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + releaseDateStr + "] into DateTime object");
                    }
                    else
                    {
                        // Outside searches, an item older than the threshold is dropped and flags
                        // the page as having reached old tracks. The loop still goes on to the
                        // remaining items.
                        if (!isSearch && (releaseDate.Date < TrackReleaseDateStartThreshold.Date))
                        {
                            targetDateHit = true;
                            LogWriter.Debug ("Older track found, TrackRDate[" + releaseDate.Date + "] FromDate[" +
                                             TrackReleaseDateStartThreshold.Date + "] Artist[" + artist +
                                             "], stopping data extraction for this track");
                        }
                        else
                        {
                            var previewUrl = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.PreviewUrl, "PreviewURL");
                            var bpm = 0;
                            // BPM is optional: with no path, or with an unparsable value, it stays
                            // 0 and the track is kept.
                            if (HTMLScrapeConfig.Bpm != null)
                            {
                                try
                                {
                                    var tempBpm = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Bpm, "BPM");
                                    if (!string.IsNullOrEmpty(tempBpm))
                                    {
                                        bpm = Int32.Parse(tempBpm);
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting BPM", false));
                                }
                            }
                            var rawPriceString = "";
                            PriceData priceData = null;
                            // A conversion error is logged and leaves priceData null, which the
                            // check below treats like a missing price.
                            try
                            {
                                rawPriceString = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.Price, "Price");
                                priceData = ConvertRawPriceToCurrency(rawPriceString);
                            }
                            catch (Exception e)
                            {
                                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed extracting Price"), false));
                            }
                            // Tracks with no price or a negative price are dropped; a price of
                            // zero passes.
                            if (priceData == null || priceData.Price < 0)
                            {
                                if (priceData == null)
                                {
                                    LogWriter.Warn(string.Format(
                                        "No price data extracted from RawPriceString[{0}] Price[NULL]", rawPriceString));
                                }
                                else
                                {
                                    LogWriter.Warn(string.Format(
                                        "No price data extracted from RawPriceString[{0}] Price[{1}]", rawPriceString,
                                        priceData.Price));
                                }
                            }
                            else
                            {
                                var formatPrices = new List<PriceData>();
                                // Each configured format adds one price under its key: Wav, Mp3
                                // and Aiff use LossyFormatKey, Flac uses LosslessFormatKey, and
                                // the two mixing-key formats use the stem keys. Lossless entries
                                // go through AddLosslessWeighting, and any other format adds
                                // nothing. For example, with Mp3 and Flac listed, one raw price
                                // yields two entries.
                                if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0) //ok this call is from configgy source
                                {
                                    foreach (var format in Configuration.AvailableFormats)
                                    {
                                        if (format.Equals(ValidMusicFormat.Wav) || format.Equals(ValidMusicFormat.Mp3) || format.Equals(ValidMusicFormat.Aiff))
                                        {
                                            var formatPriceData = new PriceData(priceData.Price, priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);
                                            formatPrices.Add(formatPriceData);
                                        }
                                        if (format.Equals(ValidMusicFormat.Flac))
                                        {
                                            var formatPriceData = new PriceData(AddLosslessWeighting(priceData.Price,priceData.CurrencyCode), priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);
                                            formatPrices.Add(formatPriceData);
                                        }
                                        if (format.Equals(ValidMusicFormat.MixingKey))
                                        {
                                            var formatPriceData = new PriceData(priceData.Price, priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LossyStemFormatKey, catNumber);
                                            formatPrices.Add(formatPriceData);
                                        }
                                        if (format.Equals(ValidMusicFormat.MixingKeyLossless))
                                        {
                                            var formatPriceData = new PriceData(AddLosslessWeighting(priceData.Price, priceData.CurrencyCode), priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LosslessStemFormatKey, catNumber);
                                            formatPrices.Add(formatPriceData);
                                        }
                                    }
                                }
                                else //ok, must be a regular scrape version
                                {
                                    // Without configured formats, every track gets a lossy price
                                    // and a lossless price weighted from it.
                                    var formatPriceData = new PriceData(priceData.Price, priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);
                                    formatPrices.Add(formatPriceData);
                                    var losslessPriceData = new PriceData(AddLosslessWeighting(priceData.Price,priceData.CurrencyCode), priceData.CurrencyIndicator, priceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);
                                    formatPrices.Add(losslessPriceData);
                                }
                                var coverUrl = GetValueFromConfiguredPath(jsonTrackItem, HTMLScrapeConfig.CoverUrl, "CoverUrl");
                                var track = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, artist, remixer,
                                    label, genres, releaseDate, previewUrl, coverUrl));
                                track.FromReleaseTitle = fromReleaseTitle;
                                // Prices and the source URL are recorded under this datasource's
                                // Name, and every price carries the item's catalogue number.
                                foreach (var priceDatum in formatPrices)
                                {
                                    track.AddPrice(Name, priceDatum);
                                }
                                track.AddSource(Name, moreInfoUrl);
                                track.Bpm = bpm;
                                // IsEnoughTrackData decides from the title, artist, prices,
                                // preview URL and more-info URL whether the track is kept.
                                // Rejected tracks are only logged.
                                var minDataRequirementsMet = IsEnoughTrackData(title, artist, formatPrices, previewUrl, moreInfoUrl);
                                if (minDataRequirementsMet)
                                {
                                    tracks.Add(track);
                                    LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                                }
                                else
                                {
                                    LogWriter.Warn(string.Format("Insufficient extracted track data, Name[{0}] SourceURL[{1}] EXTRACTED: {2}",
                                         Name, sourceUrl, track.DumpTrackData()));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                LogWriter.Debug("No Relevant Rows Extracted from HTML");
            }
            // The next-page value is read from the whole response document, not from the track
            // array.
            var nextPageUrl = GetValueFromConfiguredPath(jsonResponseValue, HTMLScrapeConfig.NextPageUrl, "NextPage");
            var maxPagesToFetch = MaxPagesToFetchOnGetLatest;
            // Searches use the configured search page limit, while latest-track fetches use
            // MaxPagesToFetchOnGetLatest.
            if (isSearch) maxPagesToFetch = Configuration.MaxSearchPagesToFetch;
            var nextUrl = BuildNextPageURL(sourceUrl, nextPageUrl, targetDateHit, trackIndex, maxPagesToFetch);
            return new TrackFetchResult(tracks, nextUrl, trackIndex);
        }

        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            // Fetches and parses the page, replacing any previously cached document.
            var moreContentRaw = ContentFetcher.GetContent(moreInfoUrl);
            var htmlDoc = new HtmlAgilityPack.HtmlDocument();
            htmlDoc.LoadHtml(moreContentRaw);
            _trackMoreInfoDocument = htmlDoc.DocumentNode;
        }

        /// <summary>
        /// Reads from whichever detail page was cached last; this method loads none itself.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(_trackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }

        /// <summary>
        /// Downloads the track cover art from this datasource using the configured
        /// cover art extraction path.
        /// </summary>
        /// <param name="track"></param>
        /// <param name="targetPath">Destination to write cover art to</param>
        /// <returns></returns>
        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            // Some source specify: FETCH: and use the main track item downloaded from the first page,
            // we need further data pulled from the more info page
            if (track.CoverURL.Contains("FETCH:"))
            {
                // Replace removes every FETCH: marker, leaving the detail-page URL. That page's
                // HTML is cached, and running the cover path's PostScrapeAction against it gives
                // the real cover URL.
                var urlForFurtherFetching = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(urlForFurtherFetching);
                // The resolved URL overwrites track.CoverURL, so a later call that finds no marker
                // downloads it directly, without fetching the detail page again.
                track.CoverURL = GetValueFromConfiguredPath(_trackMoreInfoDocument, HTMLScrapeConfig.CoverUrl.PostScrapeAction, "CoverURLFetch");
            }
            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string url;

            // Each track repeats every query key of the template with an index suffix, e.g. key
            // "id" for two tracks gives "id[0]=A&id[1]=B". The catalogue number and format come
            // from the track's price at this store in the wanted format, else its first price here.
            if (CartIsMultiItemCapable)           // add to cart url template has to supply parameters for CATNO__ and FORMAT__
            {
                // Only the base URL of the template is kept; its query string is rebuilt from
                // scratch below.
                var structure = Utils.GetStructureFromURL(AddToCartURL);
                var existingQueryKeys = Utils.ParseQueryString(structure.GetQueryString(), true);
                var newQueryString = "";
                for (var i = 0; i < tracks.Count; i++)
                {
                    var price = GetCartPrice(tracks[i], lossless);
                    foreach (string queryKey in existingQueryKeys.AllKeys)
                    {
                        // Placeholders are substituted separately for each track, using that
                        // track's cart price.
                        var queryVal = existingQueryKeys[queryKey].Replace("__CATNO__", price.CatNumber);
                        queryVal = queryVal.Replace("__FORMAT__", price.Format);
                        // The ampersand goes before every pair except the very first, across
                        // tracks as well as keys.
                        if (!string.IsNullOrEmpty(newQueryString)) newQueryString += "&";
                        newQueryString += queryKey + "[" + i + "]=" + queryVal;
                    }
                }
                // With an empty track list, the URL ends in a bare question mark.
                url = structure.GetBaseUrl() + "?" + newQueryString;
            }
            else
            {
                // Single-item stores use the template unchanged, so no track data is substituted
                // into it.
                url = AddToCartURL;
            }
            // The affiliate tag is added unless this store suppresses it for cart links.
            if (AddToCartSuppressAffiliateTag) return url;
            return AddAffiliateTag(url);
        }
    }
}
