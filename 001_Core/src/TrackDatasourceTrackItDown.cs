/*
 * Scrapes TrackItDown listing, search and chart pages and turns each track row into a DLL_Track
 * with 320 MP3 and WAV prices. The constructor fixes the URLs, URL tokens, currency rules and
 * chart paging that the rest of the class and its base read. ExtractTrackDataFromResponse parses
 * one page and reads each field through its own guarded XPath lookup, so most missing fields only
 * leave that field empty, while a missing date or price table drops the row. Prices pass through
 * ConvertRawPriceToCurrency. GetCurrencyCode supplies the code both for the basket currency switch
 * and as the price fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;

namespace Core
{
    public class TrackDatasourceTrackItDown : TrackDatasource
    {
        
        /// <summary>
        /// Takes no config, unlike the Beatport source, and builds its own TrackDatasourceConfig at
        /// the end.
        /// </summary>
        public TrackDatasourceTrackItDown()
        {
            // Keys are display names and values are lowercase slugs; the release and chart URL
            // templates below carry a __GenreString__ token for a genre value.
            Genres = new Dictionary<string, string>
                {
                    {"Breaks", "breaks"},
                    {"Deep / Tech House", "tech_house_minimal"},
                    {"Drum and Bass", "drum_and_bass"},
                    {"Dubstep", "dubstep"},
                    {"Hard Dance", "hard_dance"},
                    {"Hardcore", "hardcore"},
                    {"Hardstyle", "hardstyle"},
                    {"House / Electro", "house"},
                    {"Sample Packs", "sample_packs"},
                    {"Techno", "techno"},
                    {"Trance", "trance"}
                };

            // New releases are listed per genre; ExtractTrackDataFromResponse reports any further
            // page from the page's own next link.
            BaseDatasourceURLs.Add("http://www.trackitdown.net/genre/__GenreString__/new_releases.html");
            // __LOOSETERM__ is the slot for the search text.
            BaseSearchURL = "https://www.trackitdown.net/search/keyword?q=__LOOSETERM__";
            IgnoreGenreWhenSearching = false;

            BaseDatasourceDomain = "http://www.TrackItDown.net";

            SetNameLabelAndDescription("TrackItDown", "Trackitdown", "Tracks from Trackitdown.net");

            // Set before any fetch, so requests made through ContentFetcher, such as the currency
            // switch below, carry the application's user-agent string.
            ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);
            DateFormat = "yyyy-MM-dd";

            // No tax is added. The 0.20 is only the fallback for GetLosslessWeighting, which has
            // its own values for GBP, USD, AUD and EUR.
            TaxRate = 0.00;
            LosslessWeighting = 0.20f;
            LosslessChargeType = LosslessChargeType.Multiplier;

            // GBP is also what CurrencyCodeFromGeoLocation returns for any country whose currency
            // is outside the four it accepts.
            CurrencyNeedsSettingOnSession = true;
            CurrencyDefinitionType = CurrencyDefinitionTypes.CurrencyCodeFromSite;
            DefaultCurrencyCode = "GBP";

            CartRequiresLogin = false;
            CartLoginURL = "https://www.trackitdown.net/basket/";
            ViewCartURL = "https://www.trackitdown.net/basket/";
            // __FORMAT__ is filled by ReplaceFormatToken, and __CATNO__ is a separate slot not
            // filled in this class. Prices carry the row's data-track-id as CatNumber.
            AddToCartURL = "https://www.trackitdown.net/basket/add/__CATNO__.json?format=__FORMAT__";

            // Charts have their own URL per genre and are fetched page by page, up to five pages.
            Configuration = new TrackDatasourceConfig
            {
                CanGetCharts = true,
                ChartTitle = "TrackItDown Top 100",
                BaseChartURLs = new List<string>
                {
                    "https://www.trackitdown.net/chart/tracks?genreName=__GenreString__&tagFilter="
                },
                ChartsArePaginated = true,
                MaxPagesToFetchOnCharts = 5
            };
        }

        /// <summary>
        /// Replaces every __FORMAT__ token, so lossless gives format=WAV and otherwise
        /// format=320MP3. A URL without the token comes back unchanged.
        /// </summary>
        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", (lossless) ? "WAV" : "320MP3");
        }

        /// <summary>
        /// Only GBP, EUR, USD and AUD are taken from the general lookup. Any other result, for
        /// example JPY, falls back to DefaultCurrencyCode, which the constructor sets to GBP.
        /// </summary>
        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            var result = CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
            if (result.Equals("GBP") || result.Equals("EUR") || result.Equals("USD") || result.Equals("AUD"))
            {
                return result;
            }
            return DefaultCurrencyCode;
        }

        /// <summary>
        /// Asks the site to switch its basket currency with a plain GET carrying the current code;
        /// the response body is only logged.
        /// </summary>
        public override void SetCurrencyOnSession()
        {
            LogWriter.Debug("SETTING CURRENCY [" + GetCurrencyCode() + "]");
            try
            {
                var content =
                    ContentFetcher.GetContent("http://www.trackitdown.net/basket/change_currency?currency=" +
                                              GetCurrencyCode());
                LogWriter.Debug("Response[" + content + "]");
            }
            catch (ContentFetchException cfe)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cfe, GetName() + " Failed setting currency on session",
                                                                  false));
                // A failed fetch is logged with the source name and then rethrown unchanged, so
                // the caller still receives the ContentFetchException.
                throw;
            }
        }

        /// <summary>
        /// Uses a fixed weighting per currency code. Any other code, such as CAD, logs a warning
        /// and returns the 0.20 set in the constructor.
        /// </summary>
        public override double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            switch (currencyCode)
            {
                case "GBP":
                    return 0.26f;
                case "USD":
                    return 0.44f;
                case "AUD":
                    return 0.43f;
                case "EUR":
                    return 0.34f;
                default:
                    LogWriter.Warn("No lossless weighting found for currency [" + currencyCode + "], returning default [" +
                                   LosslessWeighting + "]");
                    break;
            }
            return LosslessWeighting;
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch)
        {
            var doc = new HtmlDocument();
            // ElementsFlags is a static HtmlAgilityPack table, so this changes parsing for every
            // HtmlDocument in the process. Dropping the form entry lets form elements keep the
            // nodes inside them as children, and it must happen before LoadHtml.
            HtmlNode.ElementsFlags.Remove("form");
            doc.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");
            // Stays null unless a next link is found after the loop, which is what makes
            // IsAnotherPageToFetch report no further page.
            string nextPageUrl = null;
            var tracks = new List<DLL_Track>();
            var tooOldTrackFound = false;
            // Counts only tracks that pass IsEnoughTrackData, so it ends equal to tracks.Count.
            var noOfTracksFound = 0;

            // fetch the track table
            var tracksNode = doc.DocumentNode.SelectSingleNode(".//div[contains(@class,'trackList') and contains(@class, 'tracks')]");
            // If the list container is missing, tracksNode is null and the SelectNodes call
            // throws. That is caught and logged, trackNodes stays null, no rows are read, and the
            // next-page link is still looked for.
            HtmlNodeCollection trackNodes = null;
            try
            {
                // contains() is a substring test, so any descendant div whose class holds 'track'
                // matches. SelectNodes gives null when nothing matches, which the null check below
                // handles.
                trackNodes = tracksNode.SelectNodes(".//div[contains(@class,'track')]");
            }
            catch (Exception exception)
            {
                LogWriter.Error("[TrackItDown] " + ErrorHandler.ExtractExceptionInfo(exception, "No track rows found", false));
            }
            if (trackNodes != null)
            {
                for (var i = 0; i < trackNodes.Count; i++)
                {
                    // Stop extracting when cancellation is pending
                    if (BackgroundJobManager.StopIsPending())
                    {
                        // Stopping keeps the tracks already read, and because tooOldTrackFound
                        // stays false the next-page link is still looked up.
                        break;
                    }

                    var trackNode = trackNodes[i];
                    var trackHeadingNode = trackNode.SelectSingleNode(".//div[@class='heading']");
                    var trackBodyNode = trackNode.SelectSingleNode(".//div[@class='body']");

                    // Both lookups search the whole row subtree. A row is read only when both the
                    // heading and the body are found; otherwise it is passed over without a log
                    // entry.
                    if (trackHeadingNode != null)
                    {
                        LogWriter.Debug("HEADING ROW[" + trackHeadingNode.InnerHtml + "]");
                        if (trackBodyNode != null)
                        {
                            LogWriter.Debug("BODY ROW[" + trackBodyNode.InnerHtml + "]");
                            // Fetch the titleNode through xpaths
                            string sTitle = "";
                            try
                            {
                                // The bold text inside the first link is the title. Without it the
                                // title stays empty, and the row can still be kept if
                                // IsEnoughTrackData allows.
                                if (trackHeadingNode.SelectSingleNode(".//a/strong") != null)
                                {
                                    sTitle = StringHelper.DecodeHTMLEntities(trackHeadingNode.SelectSingleNode(".//a/strong").InnerText);
                                    // The text after the last " - " becomes a bracketed mix: "Name
                                    // - Extended Mix" gives "Name (Extended Mix)", and "A - B -
                                    // Dub" gives "A - B (Dub)".
                                    if (sTitle.LastIndexOf(" - ", StringComparison.Ordinal) > -1)
                                    {
                                        var titlePart = sTitle.Substring(0, sTitle.LastIndexOf(" - ", StringComparison.Ordinal));
                                        var mixPart = sTitle.Substring(sTitle.LastIndexOf(" - ", StringComparison.Ordinal) + 3, sTitle.Length - (sTitle.LastIndexOf(" - ", StringComparison.Ordinal) + 3));
                                        sTitle = titlePart + " (" + mixPart + ")";
                                    }
                                    sTitle = sTitle.Trim();
                                    LogWriter.Debug("DEBUG Title[" + sTitle + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting title",
                                                                                  false));
                            }
                            // Fetch more info URL
                            string sMoreInfoURL = "";
                            try
                            {
                                if (trackHeadingNode.SelectSingleNode(".//a") != null)
                                {
                                    // Takes the first attribute of the first link by position,
                                    // whatever its name, and prefixes the site root. A link with
                                    // no attributes throws; that is logged and the URL stays
                                    // empty.
                                    var nodeAttributeCollection = trackHeadingNode.SelectSingleNode(".//a").Attributes;
                                    sMoreInfoURL = "http://www.trackitdown.net" + nodeAttributeCollection[0].Value;
                                    LogWriter.Debug("DEBUG MoreInfo[" + sMoreInfoURL + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting more info URL",
                                                                                  false));
                            }

                            


                            // GetHtmlNodeValue returns null rather than "" when the node is
                            // missing, so sArtist may be null; this is why the date error check
                            // below uses IsNullOrEmpty for it.
                            var sArtist = GetHtmlNodeValue(trackBodyNode, ".//div[@class='details']/a");

                            // Remixer, label and genre each come from a link matched by an exact
                            // class value; a missing link leaves the field at its empty default.
                            var sRemixer = "";
                            try
                            {
                                if (trackBodyNode.SelectSingleNode(".//a[@class='remixerName']") != null)
                                {
                                    sRemixer =
                                        StringHelper.DecodeHTMLEntities(trackBodyNode.SelectSingleNode(".//a[@class='remixerName']").InnerText).Trim();
                                    LogWriter.Debug("DEBUG Remixer[" + sRemixer + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting publishing label",
                                                                                  false));
                            }
                            

                            // Fetch the label
                            string sLabel = "";
                            try
                            {
                                if (trackBodyNode.SelectSingleNode(".//a[@class='labelName']") != null)
                                {
                                    sLabel =
                                        StringHelper.DecodeHTMLEntities(
                                            trackBodyNode.SelectSingleNode(".//a[@class='labelName']").InnerText).Trim();
                                    LogWriter.Debug("DEBUG Label[" + sLabel + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting publishing label",
                                                                                  false));
                            }

                            // FromReleaseTitle
                            string sReleaseTitle = "";
                            try
                            {
                                if (trackBodyNode.SelectSingleNode(".//img[@class='cover']") != null)
                                {
                                    // The cover image's data-image-id is kept, prefixed, in
                                    // FromReleaseTitle, so id 123 becomes
                                    // "TrackItDownImageId:123". If the attribute is absent the
                                    // indexer yields null, reading Value throws, and the field
                                    // stays "".
                                    sReleaseTitle = trackBodyNode.SelectSingleNode(".//img[@class='cover']").Attributes["data-image-id"].Value;
                                    if (!string.IsNullOrEmpty(sReleaseTitle))
                                    {
                                       sReleaseTitle = string.Format("TrackItDownImageId:{0}",sReleaseTitle);
                                    }
                                    LogWriter.Debug("DEBUG sReleaseTitle[" + sReleaseTitle + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting sReleaseTitle",
                                                                                  false));
                            }
                            // Fetch the Genre
                            var sgenres = new string[0];
                            try
                            {
                                if (trackBodyNode.SelectSingleNode(".//a[@class='genreName']") != null)
                                {
                                    var sGenre =
                                        StringHelper.DecodeHTMLEntities(trackBodyNode.SelectSingleNode(".//a[@class='genreName']").InnerText);
                                    // At most one genre is recorded; without a genre link the
                                    // track gets an empty array, not null.
                                    sgenres = new string[] { sGenre };
                                    LogWriter.Debug("DEBUG Genre[" + sGenre + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting genre",
                                                                                  false));
                            }
                            // Fetch the RDate
                            DateTime dtRDate;
                            try
                            {
                                // The date is read from the raw body HTML. The label "Release
                                // Date:" is 13 characters, so skipping 14 also passes the
                                // character after it. The next 10 characters are then taken, the
                                // length of a yyyy-MM-dd value.
                                var findRdateindex = trackBodyNode.InnerHtml.IndexOf("Release Date:",
                                                                                     StringComparison.Ordinal);
                                // When the label is absent, "NOT FOUND" makes DateTime.Parse
                                // throw, so the row lands in the catch like any other bad date. A
                                // body too short for the 10-character Substring ends there too.
                                var sRDate = "NOT FOUND";
                                if (findRdateindex > -1)
                                {
                                    sRDate = trackBodyNode.InnerHtml.Substring(findRdateindex + 14, 10);
                                }
                                LogWriter.Debug("DEBUG Raw RDate[" + sRDate + "]");
                                dtRDate = DateTime.Parse(sRDate, CultureInfo.InvariantCulture);
                                LogWriter.Debug("DEBUG RDate[" + dtRDate + "]");
                            }
                            catch (Exception exception)
                            {
                                // A row without a usable date is dropped by continue. The error is
                                // logged only when a title, artist or label was found, so rows
                                // with none of them are dropped quietly.
                                if (!sTitle.Equals("") || !string.IsNullOrEmpty(sArtist) || !sLabel.Equals(""))
                                {
                                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                      GetName() +
                                                                                      "Failed extracting date from string [" +
                                                                                      trackBodyNode.InnerHtml + "]",
                                                                                      false));
                                }
                                continue;
                            }

                            // Have we gone past the threshold?
                            if (!isSearch && dtRDate.Date < TrackReleaseDateStartThreshold.Date)
                            {
                                // Outside searches, the first track released before the threshold
                                // ends the whole page. Rows after it are not read, tracks already
                                // kept are returned, and the flag stops the next-page lookup.
                                tooOldTrackFound = true;
                                LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + dtRDate.Date +
                                                "] FromDate[" + TrackReleaseDateStartThreshold.Date +
                                                "] Title[" + sTitle + "]");
                                break;
                            }

                            // Fetch the preview URL
                            string sPreviewURL = "";
                            try
                            {
                                // .//a[2] matches an anchor that is the second a child of its
                                // parent anywhere under the heading. Its second attribute by
                                // position is used as the preview id, so a value abc yields a path
                                // ending in /preview/abc.mp3.
                                if (trackHeadingNode.SelectSingleNode(".//a[2]") != null)
                                {
                                    sPreviewURL =
                                        trackHeadingNode.SelectSingleNode(".//a[2]").Attributes[1].Value;
                                    if (!string.IsNullOrEmpty(sPreviewURL))
                                    {
                                        sPreviewURL = string.Format("https://preview-eu.trackitdown.net/preview/{0}.mp3", sPreviewURL);
                                    }
                                    LogWriter.Debug("DEBUG PreviewURL[" + sPreviewURL + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting preview URL",
                                                                                  false));
                            }


                            // Fetch prices
                            var prices = new List<PriceData>();
                            try
                            {
                                // Each row of the formats table is one price. No table at all
                                // skips the whole track through continue, while an exception here
                                // is logged and the track keeps whatever prices were already read.
                                var priceNodes =
                                    trackBodyNode.SelectNodes(".//table[@class='tracklistFileFormats']/tr");
                                if (priceNodes != null)
                                {
                                    LogWriter.Debug("Price nodes found [" + priceNodes.Count + "]");
                                    // Every price in the row shares the row's data-track-id as its
                                    // CatNumber, or "" when the attribute is absent.
                                    var catNumber =
                                        trackNode.Attributes["data-track-id"] != null
                                            ? trackNode.Attributes["data-track-id"].Value
                                            : "";
                                    foreach (HtmlNode priceNode in priceNodes)
                                    {
                                        var typeNode = priceNode.SelectSingleNode(".//td[@class='formatType']");
                                        var priceRawNode = priceNode.SelectSingleNode(".//td[@class='formatPrice']");
                                        // Rows missing either the type cell or the price cell are
                                        // skipped.
                                        if (typeNode != null && priceRawNode != null)
                                        {
                                            var sType = StringHelper.DecodeHTMLEntities(typeNode.InnerText);
                                            var sPriceRaw = StringHelper.DecodeHTMLEntities(priceRawNode.InnerText);
                                            LogWriter.Debug("RawPrice FormatType[" + sType + "] FormatPrice[" +
                                                            sPriceRaw + "]");
                                            // Check the format type
                                            if (sType.IndexOf("MP3", StringComparison.Ordinal) > -1 &&
                                                sType.IndexOf("320kbs", StringComparison.Ordinal) > -1)
                                            {
                                                // An MP3 row counts only when it also says 320kbs,
                                                // so other MP3 bitrates are ignored. Each kept price
                                                // is labelled "320 MP3" or "WAV", whatever the site
                                                // wrote.
                                                var price = ConvertRawPriceToCurrency(sPriceRaw);
                                                price.Format = "320 MP3";
                                                price.CatNumber = catNumber;
                                                prices.Add(price);
                                            }
                                            if (sType.IndexOf("WAV", StringComparison.Ordinal) > -1)
                                            {
                                                var price = ConvertRawPriceToCurrency(sPriceRaw);
                                                price.Format = "WAV";
                                                price.CatNumber = catNumber;
                                                prices.Add(price);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    LogWriter.Debug("Name[" + Name + "] No prices found for track");
                                    continue;
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting price data",
                                                                                  false));
                            }

                            var sCoverURL = "";
                            try
                            {
                                // The first image inside any link in the body supplies the cover
                                // URL, taken from src as written, with no site root added.
                                if (trackBodyNode.SelectSingleNode(".//a/img") != null)
                                {
                                    sCoverURL = trackBodyNode.SelectSingleNode(".//a/img").Attributes["src"].Value;
                                    LogWriter.Debug("DEBUG CoverURL[" + sCoverURL + "]");
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception,
                                                                                  GetName() +
                                                                                  " Failed extracting Cover URL", false));
                            }

                            // The raw fields are normalised by TrackComparisonManager before the
                            // prices and the more-info link are attached under this source's Name.
                            var track = TrackComparisonManager.TransformRawTrackToStandardFormat(
                                                                    new DLL_Track(sTitle, sArtist,
                                                                     sRemixer, sLabel,
                                                                     sgenres, dtRDate, sPreviewURL,
                                                                     sCoverURL));
                            foreach (PriceData priceData in prices)
                            {
                                track.AddPrice(Name, priceData);
                            }
                            track.AddSource(Name, sMoreInfoURL);
                            track.FromReleaseTitle = sReleaseTitle;

                            // Tracks failing IsEnoughTrackData are logged as a warning with the
                            // source URL, and are neither returned nor counted.
                            if (IsEnoughTrackData(sTitle, sArtist, prices, sPreviewURL, sMoreInfoURL))
                            {
                                tracks.Add(track);
                                LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                                noOfTracksFound++;
                            }
                            else
                            {
                                LogWriter.Warn(
                                    $"Insufficient extracted track data, Name[{Name}] SourceURL[{sourceUrl}] EXTRACTED: {track.DumpTrackData()}");
                            }
                        }
                    }
                }
            }
            

            // Try and find the next URL to fetch
            if (!tooOldTrackFound && doc.DocumentNode.SelectSingleNode(".//a[@class='next']") != null)
            {
                // The href is entity-decoded, so &amp; becomes &, before EnsureURLIsComplete
                // completes it.
                var nodeAttributeCollection = doc.DocumentNode.SelectSingleNode(".//a[@class='next']").Attributes;
                nextPageUrl = EnsureURLIsComplete(StringHelper.DecodeHTMLEntities(nodeAttributeCollection["href"].Value));
            }

            // The three-argument constructor is used here, so OlderTrackFound() reports false even
            // after the threshold stops the page; a stopped page shows up only as a null next-page
            // URL.
            return new TrackFetchResult(tracks, nextPageUrl, noOfTracksFound);
        }

        /// <summary>
        /// Parses the raw price text and turns a bare $ indicator into USD before the symbol
        /// lookup. When the lookup returns null, GetCurrencyCode is used instead.
        /// </summary>
        public override PriceData ConvertRawPriceToCurrency(string rawPrice)
        {
            LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");
            var price = StringHelper.ParsePriceDataFromString(rawPrice);
            if (price.CurrencyIndicator.Equals("$"))
            {
                price.CurrencyIndicator = "USD";
            }
            price.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(price.CurrencyIndicator) ?? GetCurrencyCode();
            LogWriter.Debug("Extracted Price[" + price.Price + "] CurrencyIndicator[" + price.CurrencyIndicator +
                            "] CurrencyCode[" + price.CurrencyCode + "]");
            return price;
        }

        /// <summary>
        /// Returns the decoded, trimmed inner text of the first node under track that matches
        /// xpath. A null track, no match or an exception all give null, and an exception is also
        /// logged with the xpath.
        /// </summary>
        protected string GetHtmlNodeValue(HtmlNode track, string xpath)
        {
            if (track != null)
            {
                if (track.SelectSingleNode(xpath) != null)
                {
                    try
                    {
                        var returnValue = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
                        LogWriter.Debug("Returning [" + returnValue + "]");
                        return returnValue;
                    }
                    catch (Exception exception)
                    {
                        LogWriter.Error("[" + Name + "] " +
                                        ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting [" + xpath + "]", false));
                    }
                }
            }
            return null;
        }
    }
}
