/*
 * Scrapes one store's listing and search pages using fixed XPath paths instead of configurable
 * rules. Each release row is expanded into its individual tracks through a JSON release-list
 * lookup keyed by catalogue number. Rows are filtered by genre and release date, and the catalogue
 * number is read from a play link. One track is built per JSON entry, each with an MP3 price and a
 * derived WAV price. Searches post the criteria as form fields page by page, capped at ten pages,
 * and later search URLs are built by BuildTrackSearchURL. Latest-release paging instead appends or
 * rewrites a 'page/N' suffix. The node and attribute helpers return decoded, trimmed text or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
    public class TrackDatasourceWhatPeoplePlay : TrackDatasourceHtml
    {
        #region Constructors

        /// <summary>
        /// Every setting comes from the base configuration constructor.
        /// </summary>
        internal TrackDatasourceWhatPeoplePlay(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Picks this datasource's price whose format suits the requested quality: 'WAV' when
        /// lossless, any other format otherwise. When several match, the last one in the list wins.
        /// Returns null if none matches or its catalogue number is empty. Otherwise the __CATNO__
        /// and format tokens are filled and the affiliate tag is added, with no suppression check.
        /// </summary>
        internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless)
        {
            DLL_TrackPrice trackPriceData = null;
            foreach (var trackPrice in track.Prices)
            {
                if (trackPrice.Source.Equals(Name))
                {
                    if ((trackPrice.Format.Equals("WAV") & lossless) || (!trackPrice.Format.Equals("WAV") && !lossless))
                    {
                        trackPriceData = trackPrice;
                    }
                }
            }

            if (trackPriceData != null && !String.IsNullOrEmpty(trackPriceData.CatNumber))
            {
                var result = AddToCartURL.Replace("__CATNO__", trackPriceData.CatNumber);
                result = ReplaceFormatToken(result, lossless);
                return AddAffiliateTag(result);
            }

            return null;
        }

        #endregion

        #region External Behaviour Outline and Overrides


        /// <summary>
        /// Replaces the rule-driven extraction with fixed paths, so HTMLScrapeConfig is not
        /// consulted here.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");

            var tracksFound = new List<DLL_Track>();
            var olderTrackFound = false;
            var noOfRawTracks = 0;
            // A row is a div whose class attribute equals one of two exact strings; XPath equality
            // on @class is literal, so the trailing space in the first one matters.
            var tracksHTML = htmlDocument.DocumentNode.SelectNodes(".//div[@class='listItem ' or @class='listItem listItem_bgCol']");
            if (tracksHTML != null)
            {
                foreach (var trackHTML in tracksHTML)
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                    // get MoreInfoURL
                    var moreInfoUrl = GetAttributeValue(trackHTML, "./div[@class='col_2']/div/p/a", "href");
                    // The link is relative, so the domain is prefixed; a missing link stays null.
                    if (moreInfoUrl != null)
                    {
                        moreInfoUrl = BaseDatasourceDomain + moreInfoUrl;
                    }

                    // get Label

                    var label = GetHtmlNodeValue(trackHTML, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");
                    var fromReleaseTitle = GetHtmlNodeValue(trackHTML, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[2]");

                    // get genre(s)
                    var rawGenreString = GetHtmlNodeValue(trackHTML, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified";
                    var splitGenres = rawGenreString.Split(',');
                    var trackGenres = new List<string>();

                    foreach (var aGenre in splitGenres)
                    {
                        // In a search from a URL that is not a configured chart URL, every genre
                        // is kept; otherwise only genres in ActiveGenres survive. Entries are not
                        // trimmed, so 'House, Techno' yields ' Techno' with a leading space.
                        if ((isSearch && !Configuration.BaseChartURLs.Contains(sourceUrl)) || ActiveGenres.Contains(aGenre))
                        {
                            trackGenres.Add(aGenre);
                        }
                    }

                    // A row with no surviving genre is still counted in noOfRawTracks, which keeps
                    // paging going, but produces no track.
                    if ((trackGenres.Count == 0))
                    {
                        noOfRawTracks++;
                        continue;
                    }

                    // get release date
                    DateTime releaseDate;
                    var rawDateString = GetHtmlNodeValue(trackHTML, "./div[@class='headline']/div[@class='headline_1']");
                    if (rawDateString != null)
                    {
                        // Only the first ten characters are parsed, the length of a 'dd-MM-yyyy'
                        // value. When separator-based detection returns no format, that pattern is
                        // used.
                        rawDateString = rawDateString.Substring(0, 10);
                        var format = Utils.GetFormatFromDateString(rawDateString, "-");
                        if (format == null)
                        {
                            format = "dd-MM-yyyy";
                        }
                        try
                        {
                            releaseDate = DateTime.ParseExact(rawDateString, format, DateTimeFormatInfo.InvariantInfo);
                            LogWriter.Debug("RDate[" + releaseDate + "]");
                        }
                        catch (Exception)
                        {
                            LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + rawDateString + "] using format [" + format + "], Jumping to next");
                            continue;
                        }
                    }
                    else
                    {
                        // A row without a date is skipped without being counted.
                        LogWriter.Debug("Jumping to next");
                        continue;
                    }

                    // does track meet current criteria
                    if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                    {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + releaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "]");

                        break;
                    }

                    // get coverURL

                    LogWriter.Debug("Extracting CoverURL");
                    var coverUrl = GetAttributeValue(trackHTML, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
                    if (coverUrl != null)
                    {
                        // Image paths are relative; swapping '/medium/' for '/large/' requests the
                        // larger image.
                        coverUrl = BaseDatasourceDomain + coverUrl.Replace("/medium/", "/large/");
                    }
                    LogWriter.Debug("CoverURL[" + coverUrl + "]");

                    // get catno
                    var hrefAttribName = "href";
                    var locationTrimLeft = "javascript:playRelease(";
                    var locationTrimRight = ");";
                    // Search pages from a URL that is not a configured chart URL carry the
                    // catalogue number in an onclick handler with a quoted argument; other pages
                    // carry it in the href. The trim strings differ to match. For example, href
                    // 'javascript:playRelease(12345);' reduces to '12345'.
                    if (isSearch && !Configuration.BaseChartURLs.Contains(sourceUrl))
                    {
                        hrefAttribName = "onclick";
                        locationTrimLeft = "playRelease('";
                        locationTrimRight = "');";
                    }
                    var catNo = GetAttributeValue(trackHTML, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", hrefAttribName);
                    if (catNo != null)
                    {
                        catNo = catNo.Replace(locationTrimLeft, "").Replace(locationTrimRight, "").Replace("'", "");
                    }

                    // Only an all-numeric catalogue number passes; anything else skips the row.
                    if (catNo == null || !StringHelper.StringIsNumber(catNo))
                    {
                        LogWriter.Warn("Failed to extract catalogue number");
                        continue;
                    }

                    // Each row stands for a release; a failed lookup skips the row without
                    // counting it.
                    var additionalData = ResolveExtendedTrackData(catNo);
                    if (additionalData == null)
                    {
                        continue;
                    }

                    foreach (var track in additionalData.releaselist)
                    {
                        // extract track data
                        var trackArtist = track.name.Trim();
                        var trackTitle = track.title.Trim();
                        var bpm = track.bpm;

                        // The preview URL is the domain, the entry's path, then '.mp3'.
                        var previewURL = BaseDatasourceDomain + track.path + ".mp3";
                        LogWriter.Debug("PreviewURL[" + previewURL + "]");

                        // extract price data
                        var prices = new List<PriceData>();
                        LogWriter.Debug("RawPrice[" + track.price + "]");
                        // The JSON price has no symbol, so a euro sign is prefixed before currency
                        // conversion.
                        var price = ConvertRawPriceToCurrency("€" + track.price);
                        price.Format = "320 MP3";
                        price.CatNumber = track.track_id;
                        prices.Add(price);
                        // The WAV price copies the MP3 price with the lossless weighting added,
                        // and prefixes its catalogue number with 'w'. For example, track id '987'
                        // becomes 'w987', which is also what GetAddTrackToCartURL inserts for
                        // lossless.
                        var priceLossless = new PriceData(price) { Format = "WAV", Price = AddLosslessWeighting(price.Price, price.CurrencyCode), CatNumber = "w" + price.CatNumber };

                        prices.Add(priceLossless);

                        // Every JSON entry is counted, whether or not it later passes
                        // IsEnoughTrackData.
                        noOfRawTracks++;

                        var foundTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(trackTitle, trackArtist, "", label, trackGenres.ToArray(), releaseDate, previewURL, coverUrl));
                        // add price data
                        foreach (var priceData in prices)
                        {
                            foundTrack.AddPrice(Name, priceData);
                        }

                        foundTrack.AddSource(Name, moreInfoUrl);
                        foundTrack.FromReleaseTitle = fromReleaseTitle;
                        foundTrack.Bpm = bpm;

                        if (IsEnoughTrackData(trackTitle, trackArtist, prices, previewURL, moreInfoUrl))
                        {
                            tracksFound.Add(foundTrack);
                            LogWriter.Debug("EXTRACTED " + foundTrack.DumpTrackData());
                        }
                        else
                        {
                            LogWriter.Warn(String.Format("Insufficient extracted track data, Name[{0}] SourceURL[{1}] EXTRACTED: {2}", Name, sourceUrl, foundTrack.DumpTrackData()));
                        }

                    }
                }
            }
            else
            {
                LogWriter.Debug("Missing Info Cells or basic track data");
            }

            string nextPageLink = null;
            LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] noOfRawTracks[" + noOfRawTracks + "]");

            // Paging continues only when no older release was met and at least one row or entry
            // was counted.
            if (!olderTrackFound && noOfRawTracks > 0)
            {
                nextPageLink = GetNextPageUrl(sourceUrl);
            }

            return new TrackFetchResult(tracksFound, nextPageLink, noOfRawTracks);
        }

        /// <summary>
        /// Fetches the release list as JSON for a catalogue number. Any fetch or parse failure is
        /// logged and returns null, so the caller skips the row.
        /// </summary>
        protected WPPData ResolveExtendedTrackData(string catNumber)
        {
            try
            {
                var url = String.Format("https://www.whatpeopleplay.com/player/getJsonReleaseList/{0}/a/idrn8054", catNumber);
                LogWriter.Debug("Resolving trackdata from [" + url + "]");
                var contentRaw = ContentFetcher.GetContent(url);
                LogWriter.Debug("RawJSON Length[" + contentRaw.Length + "]");
                var trackData = JSONHelper.ParseAndCastJson<WPPData>(contentRaw);
                LogWriter.Debug("JSON loaded Tracks[" + trackData.releaselist.Count + "]");

                return trackData;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
            }
            LogWriter.Error("[" + Name + "] No extended track data could be resolved");
            return null;
        }

        /// <summary>
        /// Finds the first 'page' in the URL and parses the number after the next '/', defaulting
        /// to 1. It returns the URL cut at 'page' plus 'page/' and that number plus one, so
        /// '.../page/3' becomes '.../page/4'. A URL without 'page' gets 'page/2' appended directly,
        /// so it must end in a slash.
        /// </summary>
        public string GetNextPageUrl(string sourceUrl)
        {
            string nextUrl;
            var pageno = 1;
            var pageIdx = sourceUrl.IndexOf("page", StringComparison.Ordinal);
            if (pageIdx > -1)
            {
                var pagePart = sourceUrl.Substring(pageIdx);
                int parsedPage;
                if (int.TryParse(pagePart.Substring(pagePart.IndexOf("/", StringComparison.Ordinal) + 1), out parsedPage))
                {
                    pageno = parsedPage;
                }
            }
            LogWriter.Debug("Building next page link, current page [" + pageno + "]");
            pageno++;
            if (pageIdx == -1)
            {
                nextUrl = sourceUrl + "page/" + pageno;
            }
            else
            {
                nextUrl = sourceUrl.Substring(0, pageIdx) + "page/" + pageno;
            }
            return nextUrl;
        }


        /// <summary>
        /// Runs session setup and currency once, then fetches up to ten search pages. It stops
        /// early when a page reports no further page or a stop is pending. A fetch failure is
        /// logged and rethrown, and only tracks that loosely match the criteria are kept.
        /// </summary>
        public override List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
        {
            var foundTracks = new List<DLL_Track>();
            bool continueFetching = true;
            int pageno = 0;

            PreSessionActions();

            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            LogWriter.Debug("Searching trackdata from [" + Name + "]..");
            while (continueFetching && !BackgroundJobManager.StopIsPending() && pageno < 10)
            {
                var searchUrl = BuildTrackSearchURL(searchCriteria, pageno + 1, false);
                var searchParms = BuildTrackSearchParameters(searchCriteria);
                TrackFetchResult trackFetchResult = null;
                try
                {
                    trackFetchResult = GetTracksFromSearchURL(searchUrl, searchParms, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting tracks from URL during Search", false));
                    throw;
                }
                if (trackFetchResult != null)
                {
                    // The continue decision changes only when a result came back.
                    continueFetching = trackFetchResult.IsAnotherPageToFetch();
                }

                pageno++;

                if (trackFetchResult != null)
                {
                    LogWriter.Debug("Page " + pageno + " - " + trackFetchResult.GetTracksFound().Count + " tracks found on page");
                    foreach (var track in trackFetchResult.GetTracksFound())
                    {
                        if (searchCriteria.LooseMatches(track))
                        {
                            LogWriter.Info("Track matched Title[" + track.Title + "] Artist[" + track.Artist + "] PriceData[" + track.Prices[0].Currency + "][" + track.Prices[0].Price + "]");
                            foundTracks.Add(track);
                        }
                    }
                }
            }

            LogWriter.Info("[" + foundTracks.Count + "] tracks matched");

            return foundTracks;
        }

        /// <summary>
        /// Searches by title alone, then returns the first result that exactly matches the wanted
        /// track, or null if none does.
        /// </summary>
        public override DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind, bool useVoteUrl)
        {
            var foundTracks = SearchTrackData(new SearchCriteria("", trackToFind.Title));
            foreach (var track in foundTracks)
            {
                if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(track, trackToFind, false))
                {
                    LogWriter.Info("Track EXACT matched Title[" + track.Title + "] Artist[" + track.Artist + "] PriceData[" + track.Prices[0].Currency + "][" + track.Prices[0].Price + "]");
                    return track;
                }
            }

            LogWriter.Info("No EXACT tracks matched");

            return null;
        }

        /// <summary>
        /// Page 1 keeps the base search URL. Later pages append '/tunes', then the title or else
        /// the artist, then '/datum/desc/' and the page number. For example, title 'X' on page 2
        /// gives base + '/tunes/X/datum/desc/2'.
        /// </summary>
        public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
        {
            string searchUrl = base.BuildTrackSearchURL(searchCriteria, page, useVoteUrl);

            // hack to make Page 1 url look normal
            if (page > 1)
            {
                searchUrl += "/tunes";
                if (searchCriteria.Title != null && !searchCriteria.Title.Equals(""))
                {
                    searchUrl = searchUrl + "/" + searchCriteria.Title;
                }
                else if (searchCriteria.Artist != null && !searchCriteria.Artist.Equals(""))
                {
                    searchUrl = searchUrl + "/" + searchCriteria.Artist;
                }
                searchUrl = searchUrl + "/datum/desc/" + page;
            }

            return searchUrl;
        }

        /// <summary>
        /// Starts from the fixed parameters and adds each non-empty criterion under the same
        /// 'search' key; NameValueCollection.Add keeps them as several values of that key. Four
        /// listed 'Original Mix' / 'Original' spellings are removed from the title first.
        /// </summary>
        private NameValueCollection BuildTrackSearchParameters(SearchCriteria searchCriteria)
        {
            NameValueCollection searchParameters = new NameValueCollection() { FixedSearchParameters };
            if (!String.IsNullOrEmpty(searchCriteria.Title))
            {
                var cleanedTitle = searchCriteria.Title;
                cleanedTitle = cleanedTitle.Replace("(Original Mix)", "");
                cleanedTitle = cleanedTitle.Replace("(original mix)", "");
                cleanedTitle = cleanedTitle.Replace("(Original mix)", "");
                cleanedTitle = cleanedTitle.Replace("(Original)", "");
                searchParameters.Add("search", cleanedTitle.Trim());
            }
            if (!String.IsNullOrEmpty(searchCriteria.Artist))
            {
                searchParameters.Add("search", searchCriteria.Artist.Trim());
            }
            if (!String.IsNullOrEmpty(searchCriteria.Label))
            {
                searchParameters.Add("search", searchCriteria.Label.Trim());
            }

            return searchParameters;
        }

        /// <summary>
        /// Posts the parameters to the search URL. A ContentFetchException is rethrown. Any other
        /// failure sets ErrorsEncountered and parses a placeholder '&lt;error /&gt;' document,
        /// which matches no rows and so yields no next page link.
        /// </summary>
        public TrackFetchResult GetTracksFromSearchURL(string searchUrl, NameValueCollection searchParameters, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Info("Getting search track data from [" + Name + "] [" + searchUrl + "]");
            string responseData;
            try
            {
                responseData = ContentFetcher.PostContent(searchUrl, searchParameters);
            }
            catch (ContentFetchException ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
                ErrorsEncountered = true;
                responseData = "<error />";
            }

            // A connection error noted by the fetcher also sets ErrorsEncountered, even when
            // content came back.
            if (ContentFetcher.ConnectErrorRaised)
            {
                ErrorsEncountered = true;
            }

            return ExtractTrackDataFromResponse(searchUrl, responseData, ignoreGenre, isSearch);
        }


        #endregion

        #region Internal Utils

        /// <summary>
        /// Returns the matched node's text with HTML entities decoded and trimmed. Returns null
        /// when nothing matches or decoding throws.
        /// </summary>
        protected string GetHtmlNodeValue(HtmlNode track, string xpath)
        {
            if (track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    var returnValue = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
                    LogWriter.Debug("Returning [" + returnValue + "]");
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]", false));
                }
            }
            return null;
        }

        /// <summary>
        /// Works like GetHtmlNodeValue but reads an attribute; a missing node or attribute yields
        /// null.
        /// </summary>
        protected string GetAttributeValue(HtmlNode track, string xpath, string attributeKey)
        {
            if (track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    var attrib = track.SelectSingleNode(xpath).Attributes[attributeKey];
                    if (attrib != null)
                    {
                        var returnValue = StringHelper.DecodeHTMLEntities(attrib.Value).Trim();
                        LogWriter.Debug("Returning [" + returnValue + "]");
                        return returnValue;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]", false));
                }
            }
            return null;
        }




        #endregion
    }

    /// <summary>
    /// Shape of the JSON release list lookup; releaselist is initialised to an empty list.
    /// </summary>
    public class WPPData
    {
        public List<WPPReleaseTrack> releaselist = new List<WPPReleaseTrack>();
    }
}
