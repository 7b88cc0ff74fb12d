/*
 * Turns a listing page's HTML into tracks by applying configurable XPath scrape rules to one row
 * node at a time. The constructor copies each datasource setting onto the inherited fields, so
 * scrape rules, date format, cart settings and user agent are fixed per instance.
 * ExtractTrackDataFromResponse passes every row through a chain of gates: title, release date, age
 * threshold, catalogue number, price and sufficiency. Only rows that clear them all become tracks,
 * and the next page link is resolved afterwards. TrackMoreInfoDocument is shared state: it is
 * cleared per row and filled by CacheMoreInfoPageContent, which cover-art download relies on. Cart
 * URLs come from a template, optionally expanded per track, and then get the affiliate tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace Core
{
    public class TrackDatasourceHtml : TrackDatasource
    {
        /// <summary>
        /// Scrape rules used by the single-argument ExtractTrackDataFromResponse override and by
        /// DownloadTrackCoverArt. Only the configuration constructor assigns it, so it stays null
        /// after the parameterless one.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;
        /// <summary>
        /// Root node of the most recently fetched more-info page. CacheMoreInfoPageContent sets it
        /// and each row clears it, so values read through GetValueFromMoreInfoHtmlNodeAttribute
        /// come from whichever page was fetched last.
        /// </summary>
        protected HtmlNode TrackMoreInfoDocument;

        #region Constructors

        /// <summary>
        /// Leaves every setting at its default, HTMLScrapeConfig included.
        /// </summary>
        internal TrackDatasourceHtml() { }

        /// <summary>
        /// Copies each datasource setting onto the inherited fields. The configured base URLs are
        /// appended to BaseDatasourceURLs rather than replacing its contents.
        /// </summary>
        internal TrackDatasourceHtml(TrackDatasourceConfig configuration)
        {
            Configuration = configuration;
            Genres = configuration.AvailableGenres;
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
            HTMLScrapeConfig = configuration.HtmlScrapeConfig;
            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;
            UseAffiliateTag = configuration.UseAffiliateTag;
            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            UserAgent = configuration.UserAgent;
            FollowRequiredForExtraData = configuration.FollowRequiredForExtraData;
            // The shared content fetcher's user agent is only overridden when one is configured; a
            // null or empty value leaves the fetcher as it was.
            if (!String.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        #endregion

        #region External Behaviour Outline and Overrides

        /// <summary>
        /// Delegates to the overload with the configured scrape rules; callers can pass other rules
        /// through the public overload instead.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            return ExtractTrackDataFromResponse(HTMLScrapeConfig, sourceUrl, oResponseData, ignoreGenre, isSearch);
        }

        /// <summary>
        /// Records the raw page and URL as current, parses the HTML once, then applies the rules to
        /// each row node. A failing step skips that row rather than aborting. The result holds the
        /// accepted tracks, the next page link and the count of accepted rows.
        /// </summary>
        public TrackFetchResult ExtractTrackDataFromResponse(TrackDataHtmlScrapeConfig scrapeConfig, string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            CurrentRawPageSource = oResponseData;
            CurrentUrl = sourceUrl;
            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");

            var olderTrackFound = false;
            var tracksFound = new List<DLL_Track>();
            var noOfRawTracks = 0;

            // Emptied at the start of every response, so nothing cached while parsing an earlier
            // page carries over.
            GetFromUrlCache.Clear();

            LogWriter.Debug("Getting track items");
            // Without a root XPath the document node itself ('.') is the single row, so a page
            // describing one track is scraped as one item.
            var tracksHTML = htmlDocument.DocumentNode.SelectNodes(!String.IsNullOrEmpty(scrapeConfig.RootTracksElementXPath) ? scrapeConfig.RootTracksElementXPath : ".");
            if (tracksHTML != null)
            {
                LogWriter.Debug("Track items extracted [" + tracksHTML.Count + "]");
                // CurrentTrackNumber counts every row visited, skipped ones included, while
                // TracksThisBatch holds the row total; together they describe progress through
                // this page.
                CurrentTrackNumber = 0;
                TracksThisBatch = tracksHTML.Count;
                foreach (var trackHTML in tracksHTML)
                {
                    CurrentTrackNumber++;
                    LogWriter.Debug(String.Format("Extracting track number [{0}]", CurrentTrackNumber));

                    // A pending stop ends the row loop but still falls through to next-page
                    // resolution below.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                    // Clearing both per row keeps more-info data and cached values of one track
                    // from leaking into the next.
                    TrackMoreInfoDocument = null;
                    TrackDataCache.Clear();

                    // determine if compilation
                    IsCompilation = false;
                    if (scrapeConfig.VariousArtistsIdentifier != null)
                    {
                        var rawVariousArtists = GetValueFromConfiguredPath(trackHTML, scrapeConfig.VariousArtistsIdentifier, "VariousArtistsIdentifier");
                        // The comparison trims and lower-cases first, so ' Various Artists ' and
                        // 'V/A' both mark a compilation.
                        if (rawVariousArtists.Trim().ToLower().Equals("various artists") || rawVariousArtists.Trim().ToLower().Equals("v/a"))
                        {
                            IsCompilation = true;
                        }
                    }

                    // extract Title
                    var rawTitle = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Title, "Title");
                    var rawMix = GetValueFromConfiguredPath(trackHTML, scrapeConfig.MixName, "MixName");
                    // A row without a title is skipped before its other fields are read. A mix
                    // name is appended in brackets, e.g. title 'Song' with mix 'Club Edit' becomes
                    // 'Song (Club Edit)'.
                    if (!String.IsNullOrEmpty(rawTitle))
                    {
                        if (!String.IsNullOrEmpty(rawMix))
                        {
                            rawTitle += " (" + rawMix + ")";
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }

                    var moreInfoPageUrl = GetValueFromConfiguredPath(trackHTML, scrapeConfig.MoreInfoUrl, "MoreInfo");
                    var rawArtist = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Artist, "Artist");
                    var rawRemixer = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Remixer, "Remixer");
                    var rawPublishingLabel = GetValueFromConfiguredPath(trackHTML, scrapeConfig.PublishingLabel, "Label");
                    var rawFromReleaseTitle = GetValueFromConfiguredPath(trackHTML, scrapeConfig.FromReleaseTitle, "ReleaseTitle");

                    // genres
                    var trackGenres = new string[0];
                    // Genres come either from the genre currently being fetched or from a scraped
                    // comma-separated value. 'House,Techno' splits into two entries, with no
                    // trimming.
                    if (Configuration.GetGenreFromCurrent)
                    {
                        trackGenres = new[] { GetCurrentGenre() };
                    }
                    else
                    {
                        var rawGenres = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Genres, "Genre");
                        if (!String.IsNullOrEmpty(rawGenres))
                        {
                            trackGenres = rawGenres.Split(',');
                        }
                    }
                    // Validation can remove entries, which is why the empty check comes after it.
                    if (Configuration.ValidateGenres)
                    {
                        trackGenres = ValidateGenres(trackGenres);
                    }
                    // Each track ends up with at least one genre: the configured fallback, else
                    // 'Unspecified'.
                    if (trackGenres.Length == 0)
                    {
                        if (!String.IsNullOrEmpty(Configuration.FallbackGenre))
                        {
                            trackGenres = new[] { Configuration.FallbackGenre };
                        }
                        else
                        {
                            trackGenres = new[] { "Unspecified" };
                        }
                    }

                    // extract ReleaseDate
                    var rawReleaseDate = GetValueFromConfiguredPath(trackHTML, scrapeConfig.ReleaseDate, "ReleaseDate");
                    // A date format on the ReleaseDate rule overrides the datasource-wide one.
                    // When neither is set, the format-free conversion is used.
                    var usingDateFormat = DateFormat;
                    if (!String.IsNullOrEmpty(scrapeConfig.ReleaseDate.DateFormat))
                    {
                        usingDateFormat = scrapeConfig.ReleaseDate.DateFormat;
                    }
                    var releaseDate = !String.IsNullOrEmpty(usingDateFormat) ? StringHelper.ConvertStringToDateUsingFormat(rawReleaseDate, usingDateFormat) : StringHelper.ConvertStringToDate(rawReleaseDate);
                    // DateTime.MinValue marks a failed parse; the row then produces no track, only
                    // a warning.
                    if (releaseDate.Equals(DateTime.MinValue))
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + rawReleaseDate + "] into DateTime object");
                    }
                    else
                    {
                        // Future-dated tracks are dropped only when StopWhenReleaseDateInFuture is
                        // set.
                        if (Configuration.StopWhenReleaseDateInFuture && releaseDate.Date > DateTime.Today)
                        {
                            LogWriter.Debug(string.Format("Release date in the future, TrackRDate[{0}] Today[{1}] Artist[{2}], stopping data extraction for this track", releaseDate.Date, DateTime.Today, rawArtist));
                        }
                        else
                        {
                            // Outside searches, a release before the start threshold sets
                            // olderTrackFound, which goes to BuildNextPageURL. The row is dropped,
                            // but later rows on the page are still examined.
                            if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                            {
                                olderTrackFound = true;
                                LogWriter.Debug("Older track found, TrackRDate[" + releaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Artist[" + rawArtist + "], stopping data extraction for this track");
                            }
                            else
                            {
                                // extract catalogue number
                                var rawCatalogueNumber = GetValueFromConfiguredPath(trackHTML, scrapeConfig.CatalogueNumber, "CatNumber");
                                // Only a null catalogue number counts as a failure; an empty
                                // string carries on.
                                if (rawCatalogueNumber == null)
                                {
                                    LogWriter.Error("[" + Name + "] Failed extracting CatNumber for track Title[" + rawTitle + "] Artist[" + rawArtist + "]");
                                }
                                else
                                {
                                    // extract preview URL
                                    var rawPreviewUrl = GetValueFromConfiguredPath(trackHTML, scrapeConfig.PreviewUrl, "PreviewURL");

                                    // extract track and build track
                                    var bpm = 0;
                                    // BPM stays 0 when there is no rule, the value is empty, or it
                                    // is not an integer. A parse failure is logged and does not
                                    // drop the row.
                                    if (scrapeConfig.Bpm != null)
                                    {
                                        try
                                        {
                                            var rawBpm = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Bpm, "BPM");
                                            if (!String.IsNullOrEmpty(rawBpm))
                                            {
                                                bpm = int.Parse(rawBpm);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting BPM", false));
                                        }
                                    }

                                    var rawPrice = "";
                                    PriceData price = null;
                                    try
                                    {
                                        rawPrice = GetValueFromConfiguredPath(trackHTML, scrapeConfig.Price, "Price");
                                        price = ConvertRawPriceToCurrency(rawPrice);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting Price", false));
                                    }
                                    // A missing or negative price drops the row, and both the raw
                                    // string and the outcome are logged.
                                    if (price == null || price.Price < 0)
                                    {
                                        if (price == null)
                                        {
                                            LogWriter.Warn(string.Format("No price data extracted from RawPriceString[{0}] Price[NULL]", rawPrice));
                                        }
                                        else
                                        {
                                            LogWriter.Warn(String.Format("No price data extracted from RawPriceString[{0}] Price[{1}]", rawPrice, price.Price));
                                        }
                                    }
                                    else
                                    {
                                        // The same catalogue number is used for every format built
                                        // from this price; each resulting price is attached under
                                        // this datasource's name.
                                        var formatPrices = CreateFormats(price, rawCatalogueNumber);

                                        var coverUrl = GetValueFromConfiguredPath(trackHTML, scrapeConfig.CoverUrl, "CoverUrl");

                                        var foundTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(rawTitle, rawArtist, rawRemixer, rawPublishingLabel, trackGenres, releaseDate, rawPreviewUrl, coverUrl));
                                        foundTrack.FromReleaseTitle = rawFromReleaseTitle;

                                        foreach (var priceData in formatPrices)
                                        {
                                            foundTrack.AddPrice(Name, priceData);
                                        }

                                        foundTrack.AddSource(Name, moreInfoPageUrl);
                                        foundTrack.Bpm = bpm;

                                        // Only sufficient tracks are returned and counted, so
                                        // noOfRawTracks counts accepted rows, not every row
                                        // scraped.
                                        if (IsEnoughTrackData(rawTitle, rawArtist, formatPrices, rawPreviewUrl, moreInfoPageUrl))
                                        {
                                            tracksFound.Add(foundTrack);
                                            LogWriter.Debug("EXTRACTED " + foundTrack.DumpTrackData());
                                            noOfRawTracks++;
                                        }
                                        else
                                        {
                                            LogWriter.Warn(string.Format("Insufficient extracted track data, Name[{0}] SourceURL[{1}] EXTRACTED: {2}", Name, sourceUrl, foundTrack.DumpTrackData()));
                                        }
                                    }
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

            // The next page link is read from the whole document, not from a row. Searches cap
            // paging with the configured search limit; other fetches use
            // MaxPagesToFetchOnGetLatest.
            var nextPageUrl = GetValueFromConfiguredPath(htmlDocument.DocumentNode, scrapeConfig.NextPageUrl, "NextPage");
            var maxPagesToFetch = MaxPagesToFetchOnGetLatest;
            if (isSearch)
            {
                maxPagesToFetch = Configuration.MaxSearchPagesToFetch;
            }
            var nextPageLink = BuildNextPageURL(sourceUrl, nextPageUrl, olderTrackFound, noOfRawTracks, maxPagesToFetch);
            return new TrackFetchResult(tracksFound, nextPageLink, noOfRawTracks);
        }

        /// <summary>
        /// Downloads and parses the page, then replaces TrackMoreInfoDocument with its root,
        /// overwriting any page cached before.
        /// </summary>
        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            var responseData = ContentFetcher.GetContent(moreInfoUrl);
            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(responseData);
            TrackMoreInfoDocument = htmlDocument.DocumentNode;
        }

        /// <summary>
        /// Reads from the cached more-info page, so CacheMoreInfoPageContent must already have run
        /// for the track in question.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(TrackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }

        /// <summary>
        /// A cover URL containing 'FETCH:' is deferred. The marker is stripped and that page is
        /// fetched. The cover rule's PostScrapeAction path then yields the real image URL, which is
        /// written back onto the track before downloading.
        /// </summary>
        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            if (track.CoverURL.Contains("FETCH:"))
            {
                var fetchUrl = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(fetchUrl);
                track.CoverURL = GetValueFromConfiguredPath(TrackMoreInfoDocument, HTMLScrapeConfig.CoverUrl.PostScrapeAction, "CoverURLFetch");
            }
            return ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        #endregion

        #region Internal

        /// <summary>
        /// Builds the URL that adds several tracks to the cart at once; a store without a
        /// multi-item cart gets the template unchanged.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string finalAddToCartURL;
            // A multi-item cart repeats every query parameter of the template once per track, with
            // an index. For example, template "?id=__CATNO__" with two tracks becomes
            // "id[0]=A1&id[1]=B2". Each track's price from this store in the wanted format, else
            // its first price from this store, supplies the tokens.
            if (CartIsMultiItemCapable)
            {
                var urlConstruct = Utils.GetStructureFromURL(AddToCartURL);
                var queryParms = Utils.ParseQueryString(urlConstruct.GetQueryString(), true);

                var combinedQueryString = "";
                for (int i = 0; i < tracks.Count; i++)
                {
                    // Looked up once per track, then reused for every template parameter of that
                    // track.
                    var price = GetCartPrice(tracks[i], lossless);
                    foreach (string parmKey in queryParms.AllKeys)
                    {
                        var value = queryParms[parmKey];
                        value = value.Replace("__CATNO__", price.CatNumber);
                        value = value.Replace("__FORMAT__", price.Format);
                        if (!String.IsNullOrEmpty(combinedQueryString))
                        {
                            combinedQueryString += "&";
                        }
                        // The index is the track's list position. Output therefore groups all
                        // parameters of track 0 first, then track 1, and so on.
                        combinedQueryString += parmKey + "[" + i + "]=" + value;
                    } 
                }

                // Only the template's base is kept; its original query string is replaced entirely
                // by the expanded one.
                finalAddToCartURL = urlConstruct.GetBaseUrl() + "?" + combinedQueryString;
            }
            else
            {
                finalAddToCartURL = AddToCartURL;
            }
            // The affiliate tag is added unless suppression is configured.
            if (AddToCartSuppressAffiliateTag)
            {
                return finalAddToCartURL;
            }
            return AddAffiliateTag(finalAddToCartURL);
        }

        #endregion
    }
}
