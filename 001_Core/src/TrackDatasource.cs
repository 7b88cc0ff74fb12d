/*
 * Abstract base for a music store datasource. It reads configured HTML or JSON locations into
 * track values, walks paginated listings and charts, searches the store, and prices tracks.
 * Initialise expands the base URLs by unsuppressed genre into DatasourceEndpoints.
 * GetTrackDataChunk then fetches one page per call, using ChunkCursor and GenreMoreURL as its
 * cursor, while ChunksToFetch says whether more remain. Every page goes through GetTracksFromURL
 * to the subclass's ExtractTrackDataFromResponse, which can use the GetValueFromConfiguredPath
 * family: the HTML and JSON overloads pull a raw value and hand it to the string overload for
 * prefixes, post-processing and URL completion, and that overload records each result in
 * TrackDataCache. Many steps read and write shared instance fields (CurrentTrackNumber,
 * PerRequestUrl, CurrentRawContextSource, the caches), so one call's side effects change the
 * results of later calls on the same instance.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Json;    // Available from Microsoft and/or Nuget

using log4net;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;

using HtmlAgilityPack;

using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core
{
  public abstract class TrackDatasource
  {
    /// <summary>
    /// Built in a static initializer, so the current method is this class's static constructor and
    /// every subclass logs under this base class's logger name.
    /// </summary>
    protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// One fetcher per datasource instance. The constructor gives it the user agent, and
    /// GetTrackDataChunk adds fixed cookies to its container. When it is busy downloading, the
    /// get-from-url steps fetch with a separately constructed fetcher instead.
    /// </summary>
    protected ContentFetcher ContentFetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);

    /// <summary>
    /// Set true by GetTracksFromURL when a fetch fails with anything other than a
    /// ContentFetchException, or when the fetcher reports a connect error; this class never sets it
    /// back to false.
    /// </summary>
    public bool ErrorsEncountered;

    /// <summary>
    /// Index of the endpoint GetTrackDataChunk fetches next, and also the index GetCurrentGenre
    /// reads from ActiveGenres. It moves forward in GetTrackDataChunk and
    /// CancelFetchingFromCurrentGenre, and ResetCursor puts it back to zero.
    /// </summary>
    protected int ChunkCursor;
    /// <summary>
    /// Next page of the current endpoint; when not empty, GetTrackDataChunk fetches it instead of
    /// the endpoint and the cursor does not advance. Both empty and null mean no further page.
    /// </summary>
    internal string GenreMoreURL = "";

    /// <summary>
    /// Domain of the last URL fetched by a get-from-url or get-from-moreinfourl step;
    /// CompleteAsPerRequestUrl prefixes relative values with it.
    /// </summary>
    internal string PerRequestDomain = "";
    /// <summary>
    /// Full URL of that last get-from-url request, returned by the "PerRequestURL" item type.
    /// </summary>
    internal string PerRequestUrl = "";
    /// <summary>
    /// Read by the "CurrentURL" item type and by EnsureURLIsCompleteFromCurrentURL, whose prefix is
    /// built from it.
    /// </summary>
    internal string CurrentUrl = "";

    public TrackDatasourceConfig Configuration;
    /// <summary>
    /// One-based track position, used to fill __TRACKNUMBER__ and __ZEROBASEDTRACKNUMBER__ tokens
    /// during post-processing; TracksThisBatch fills __BATCHTRACKCOUNT__.
    /// </summary>
    internal int CurrentTrackNumber;
    internal int TracksThisBatch;
    /// <summary>
    /// Read by the "if-various-artists" post-process step, which lets the remaining steps run only
    /// while this is true.
    /// </summary>
    internal bool IsCompilation;

    /// <summary>
    /// Page text parsed by a "scrape-html" step whose Match is anything other than "context".
    /// </summary>
    internal string CurrentRawPageSource;
    /// <summary>
    /// Text of the node most recently passed to the HTML GetValueFromConfiguredPath, parsed by a
    /// "scrape-html" step whose Match is "context".
    /// </summary>
    internal string CurrentRawContextSource;

    /// <summary>
    /// Cast to HtmlNode when an item config sets UseParentAlbumItemSource; AlbumItemRewritten is
    /// used the same way for UseRewrittenParentAlbumItemSource.
    /// </summary>
    internal object AlbumItem;
    internal string AlbumItemType = "";
    internal object AlbumItemRewritten;

    /// <summary>
    /// Track whose source entry for this datasource's Name supplies the URL that
    /// "get-from-moreinfourl" fetches.
    /// </summary>
    internal DLL_Track ActivePreviewTrack;

    /// <summary>
    /// Last extracted value per data type name, written by every call of the string
    /// GetValueFromConfiguredPath and read back by "OtherValue" items and the othervalue
    /// post-process steps.
    /// </summary>
    protected Dictionary<string, string> TrackDataCache = new Dictionary<string, string>();
    /// <summary>
    /// Response text per URL for "get-from-url" steps. An empty cached response counts as absent
    /// and is fetched again.
    /// </summary>
    protected Dictionary<string, string> GetFromUrlCache = new Dictionary<string, string>();

    public bool CanSearch = true;                                         // Can Search
    public bool CanRecheckPrices = true;

    public bool CanGetLatest = true;                                      // Can get latest
    public bool CanUseShoppingCart = true;                                // Can add tracks to a cart

    public bool UseAffiliateTag = false;

    public string AffiliateTag = "";        // Affiliate Tag this script is using
    public string AffiliateId = ""; 
    public bool FindFriendly = true;

    protected bool UseWhenSearching = true;
    protected bool UseWhenRecheckingPrices = true;

    /// <summary>
    /// Decides how lossless prices are derived in AddLosslessWeighting and BuildAccuratePrice;
    /// not_available also makes SupportsLosslessFormat false.
    /// </summary>
    protected LosslessChargeType LosslessChargeType;

    /// <summary>
    /// Cap on result pages per search, counting pages that failed as well as those that returned
    /// results.
    /// </summary>
    protected int MaxSearchPagesToFetch = 15;

    #region Protected Members

    /// <summary>
    /// Concrete listing URLs that GetTrackDataChunk walks one by one, usually built by Initialise
    /// from BaseDatasourceURLs.
    /// </summary>
    protected string[] DatasourceEndpoints;
    /// <summary>
    /// Templates for DatasourceEndpoints; __GenreString__ inside them is replaced by Initialise.
    /// </summary>
    protected List<string> BaseDatasourceURLs = new List<string>();

    protected bool FollowRequiredForExtraData;

    protected string Name = "SET ME";          // Full name of the datasource
    protected string Label = "SET ME";         // Name displayed in editor
    protected string Description = "";         // Description of the datasource
    protected Dictionary<String, String> Genres = new Dictionary<String, String>();       // Genres available
    /// <summary>
    /// Genre key to flag; true hides the genre, while false or a missing key leaves it active.
    /// </summary>
    protected Dictionary<String, bool> SupressedGenres = new Dictionary<string,bool>();
    /// <summary>
    /// Genre keys filled by Initialise in the order the unsuppressed genres were enumerated.
    /// </summary>
    protected List<string> ActiveGenres = new List<string>(); // Supported genres

    protected bool IgnoreGenreWhenSearching = false;

    /// <summary>
    /// Set to the "from" date of each GetTrackDataChunk call.
    /// </summary>
    protected DateTime TrackReleaseDateStartThreshold = DateTime.MinValue;

    protected string BaseSearchURL = "";
    /// <summary>
    /// Prefix EnsureURLIsComplete adds to relative URLs; an empty value turns that completion off.
    /// </summary>
    internal string BaseDatasourceDomain = "";

    protected string UserAgent = ApplicationLogic.UserAgentString;

    /// <summary>
    /// When true, Initialise makes one endpoint per genre and base URL; when false, one endpoint
    /// per base URL with all genre values joined into it.
    /// </summary>
    protected bool UseDifferentURLsPerGenre = true;

    protected bool CurrencyNeedsSettingOnSession = false;

    protected int MaxPagesToFetchOnGetLatest = 200;

    /// <summary>
    /// Chooses which of the three currency fields below GetCurrencyCode returns.
    /// </summary>
    protected CurrencyDefinitionTypes CurrencyDefinitionType;
    protected string FixedCurrencyCode;
    protected string UserDefinedCurrencyCode;
    protected string GeoLocationCountryCode;
    protected string DefaultCurrencyCode;

    /// <summary>
    /// Tax percentage; 20.0 adds a fifth to a price in AddTax.
    /// </summary>
    public double TaxRate = 20.0;

    /// <summary>
    /// Amount GetLosslessWeighting returns; AddLosslessWeighting adds it to a price or uses it as
    /// the price, depending on LosslessChargeType.
    /// </summary>
    public double LosslessWeighting = 1.0;
    
    /// <summary>
    /// DateTime format for the __FromDate__ and __ToDate__ tokens; when empty, those tokens are
    /// left in the URL.
    /// </summary>
    public String DateFormat = "";

    protected bool PreviewUrlRequired = true;

    protected bool RelaxPreviewMediaRestrictions = false;

    protected NameValueCollection FixedSearchParameters = new NameValueCollection();

    protected string ViewCartURL;
    /// <summary>
    /// Template with __CATNO__ and __FORMAT__ tokens, filled by GetAddTrackToCartURL.
    /// </summary>
    internal string AddToCartURL;
    internal bool AddToCartIsPost;
    internal bool AddToCartSuppressAffiliateTag;
    internal List<string> AddToCartCustomHeaders;
    internal string AddToCartClientAccepts;
    internal string AddToCartReferer = ApplicationLogic.RefererString;
    internal string CartPostContentType = "application/x-www-form-urlencoded; charset=UTF-8";
    protected string CartLoginURL;
    internal bool CartRequiresLogin;
    internal string CartLoggedInString;
    internal bool CartIsMultiItemCapable;
    internal bool AddToCartInBrowser;
    internal bool SupressStampingViewCartURL;

    protected bool PreferredFormatIsLossless;
    protected bool StopWhenOlderTrackFound;

    #endregion Protected Members

    #region Constructor

    /// <summary>
    /// Field initializers have run by this point, so ContentFetcher exists and UserAgent holds
    /// ApplicationLogic's string; an empty or null agent skips the call.
    /// </summary>
    protected TrackDatasource()
    {
      if (!String.IsNullOrEmpty(UserAgent))
      {
        ContentFetcher.SetUserAgent(UserAgent);
      }
    }

    #endregion Constructor

    #region Public Methods

    /// <summary>
    /// Builds one chart URL per base chart URL and unsuppressed genre. __GenreString__ and
    /// __GenreValue__ both take the genre value, and __GenreKey__ takes the key. For example, a
    /// base ending in "/__GenreKey__" with genre House gives key "House" and a URL ending in
    /// "/House".
    /// </summary>
    internal Dictionary<string, string> GetChartURLs()
    {
      var urlsForCharts = new Dictionary<string, string>();

      // Each base URL is expanded per unsuppressed genre, keyed by genre key; the charts of a
      // second or later base URL are keyed with their number as well, e.g. "House 2".
      foreach (string chartUrlBase in Configuration.BaseChartURLs)
      {
        foreach (KeyValuePair<string, string> genre in GetUnsupressedGenres())
        {
          string chartUrl = chartUrlBase;
          // Replace tokens with genreString
          if (chartUrl.Contains("__GenreString__"))
          {
            chartUrl = chartUrl.Replace("__GenreString__", genre.Value);
          }
          if (chartUrl.Contains("__GenreKey__"))
          {
            chartUrl = chartUrl.Replace("__GenreKey__", genre.Key);
          }
          if (chartUrl.Contains("__GenreValue__"))
          {
            chartUrl = chartUrl.Replace("__GenreValue__", genre.Value);
          }
          // IndexOf finds the base URL's own position, so with two base URLs, the second one's
          // charts get keys such as "Techno 2".
          var chartNumber = Configuration.BaseChartURLs.IndexOf(chartUrlBase) + 1;
          urlsForCharts.Add(chartNumber > 1 ? genre.Key + " " + chartNumber : genre.Key, chartUrl);
        }
      }
      return urlsForCharts;
    }

    /// <summary>
    /// Fetches a chart page by page, appending each page's tracks. A null or empty url returns an
    /// empty list without any request.
    /// </summary>
    internal List<DLL_Track> GetChartTracks(string genre, string url)
    {
      var tracksFound = new List<DLL_Track>();
      try
      {
        // Process recursive URLs for that Chart..
        var pagesFetched = 0;
        while (!String.IsNullOrEmpty(url))
        {
          string  additional = "";
          if (pagesFetched > 0)
          {
            additional = ", page " + (pagesFetched + 1);
          }
          ApplicationLogic.RaiseUpdateJobLabelEvent(String.Format("Getting store charts for {0} from {1}{2}..", genre, Name, additional));
          TrackFetchResult tfr = GetTracksFromURL(url, false, true);
          if (tfr != null && tfr.GetTracksFound().Count > 0)
          {
            tracksFound.AddRange(tfr.GetTracksFound());
          }
          // The count goes up before the limit test, so with MaxPagesToFetchOnCharts set to 3, the
          // loop fetches pages 1 to 3 and then stops. It also stops when pagination is off, when
          // there is no next page, or when a stop is pending.
          pagesFetched++;
          if (tfr != null && Configuration.ChartsArePaginated && !String.IsNullOrEmpty(tfr.GetNextPageUrl()) && !BackgroundJobManager.StopIsPending() && pagesFetched < Configuration.MaxPagesToFetchOnCharts)
          {
            url = tfr.GetNextPageUrl();
          }
          else
          {
            url = null;
          }
        }
      }
      catch (Exception oEx)
      {
        // An exception on any page ends paging. Tracks from earlier pages are still returned, and
        // the logged url is the page that failed.
        LogWriter.Error("[" + Name + "] URL[" + url + "] " + ErrorHandler.ExtractExceptionInfo(oEx, false));
      }
      return tracksFound;
    }


    #region Genres

    /// <summary>
    /// Matches each requested genre to a Genres key ignoring case and returns the store's own
    /// spelling, so "house" becomes "House". Unknown names are dropped, repeats are kept, and null
    /// input gives an empty array.
    /// </summary>
    internal string[] ValidateGenres(string[] genres)
    {
      var validatedGenres = new List<string>();
      if (genres != null)
      {
        foreach (string userGenre in genres)
        {
          foreach (string supportedGenre in Genres.Keys)
          {
            if (supportedGenre.ToLower().Equals(userGenre.ToLower()))
            {
              validatedGenres.Add(supportedGenre);
              break;
            }
          }
        }
      }
      return validatedGenres.ToArray();
    }

    /// <summary>
    /// Same filter as GetUnsupressedGenres, but returns only the keys and does not log.
    /// </summary>
    public List<string> GetActiveGenres()
    {
      var supportedGenres = new List<string>();
      foreach (KeyValuePair<string, string> supportedGenre in Genres)
      {
        if (!SupressedGenres.ContainsKey(supportedGenre.Key) || (SupressedGenres.ContainsKey(supportedGenre.Key) && !SupressedGenres[supportedGenre.Key]))
        {
          supportedGenres.Add(supportedGenre.Key);
        }
      }
      return supportedGenres;
    }
    #endregion Genres

    #region Value Extraction from HTML

    /// <summary>
    /// Extracts one value from an HTML node. The item config picks the node (own, album item,
    /// rewritten album item or whole document) and the extraction type (RawSource, Node, Attribute
    /// or MultiPath), then an optional Mask applies. The result then goes through the string
    /// overload for the shared finishing steps. A null config returns "" and leaves TrackDataCache
    /// untouched.
    /// </summary>
    public string GetValueFromConfiguredPath(HtmlNode htmlNode, TrackDataItemConfig config, string dataTypeName)
    {
      LogWriter.Debug(String.Format("GetValueFromConfiguredPath:HtmlNode dataTypeName[{0}]", dataTypeName));

      var valueString = "";

      // Recorded before the node is swapped below, so a later "scrape-html" step with "context"
      // sees the node that was passed in, not the album item or the full document.
      CurrentRawContextSource = htmlNode.WriteContentTo();

      if (config != null)
      {
        try
        {
          bool processMultiPath = config.Type.Equals("MultiPath");
          // The checks run in sequence, so the last true flag wins, and UseFullDocumentSource
          // takes the document of whichever node was chosen before it.
          if (config.UseParentAlbumItemSource)
          {
            htmlNode = (HtmlNode) AlbumItem;
          }
          if (config.UseRewrittenParentAlbumItemSource)
          {
            htmlNode = (HtmlNode)AlbumItemRewritten;
          }
          if (config.UseFullDocumentSource)
          {
            htmlNode = htmlNode.OwnerDocument.DocumentNode;
          }
          // These type tests are independent; "MultiPath" matches none of them and is handled
          // below. A "Node" item with MultiValue joins all matching nodes' texts with commas.
          if (config.Type.Equals("RawSource"))
          {
            valueString = htmlNode.WriteContentTo();
          }
          if (config.Type.Equals("Node"))
          {
            valueString = (config.MultiValue) ? GetValuesFromHtmlNode(htmlNode, config.ElementPath, dataTypeName) : GetValueFromHtmlNode(htmlNode, config.ElementPath, dataTypeName);
          }
          if (config.Type.Equals("Attribute"))
          {
            valueString = GetValueFromHtmlNodeAttribute(htmlNode, config.ElementPath, config.AttributeName, dataTypeName);
          }

          // ElementPath holds comma-separated XPaths, and each contributes the text of its first
          // match. For paths "//h1,//h2" with texts "A" and "B", Mask "{0} ({1})" gives "A (B)";
          // without a Mask, the result is "AB".
          if (processMultiPath)
          {
            var subValues = new List<string>();
            foreach (var path in config.ElementPath.Split(','))
            {
              subValues.Add(GetValueFromHtmlNode(htmlNode, path, dataTypeName));
            }
            if (!String.IsNullOrEmpty(config.Mask))
            {
              valueString = String.Format(config.Mask, subValues.ToArray());
            }
            else
            {
              valueString = String.Join("", subValues);
            }
          }
          else
          {
            // A single value is masked only when it is non-empty, so a missing value stays empty
            // and can still be replaced by FallbackValue later.
            if (!String.IsNullOrEmpty(config.Mask) && !String.IsNullOrEmpty(valueString))
            {
              valueString = String.Format(config.Mask, valueString);
            }
          }
          // Every extraction type ends here, where prefix, suffix, post-processing, URL
          // completion, trimming, fallback and caching are applied.
          valueString = GetValueFromConfiguredPath(valueString, config, dataTypeName);
        }
        catch (ContentFetchException contentFetchException)
        {
          // When the failure happens before the string stage runs, the value built so far is
          // returned and TrackDataCache keeps its previous entry for this data type name.
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(contentFetchException, contentFetchException.URL, true));
        }
        catch (Exception exception)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, false));
        }
      }
      return valueString;
    }

    /// <summary>
    /// Splits the configured value into parts. Every character of MultiValueSeparator is a separate
    /// split character, so with ", " the value "A, B" gives "A", "" and "B". Without a separator
    /// this throws.
    /// </summary>
    public string[] GetValuesFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName)
    {
      if (!String.IsNullOrEmpty(config.MultiValueSeparator))
      {
        var valuesString = GetValueFromConfiguredPath(jsonData, config, dataTypeName);
        // The extraction below swallows its own errors, so a failed lookup gives a single empty
        // part rather than an exception.
        return valuesString.Split(config.MultiValueSeparator.ToCharArray());
      }

      throw new Exception("Missing MultiValueSeparator to use in conversion");
    }

    /// <summary>
    /// JSON version of the extractor. It handles RootNode, RootNodeArray, Path and MultiPath
    /// itself, and any other type (FixedValue, OtherValue and so on) passes an empty value on to
    /// the string overload, which supplies it.
    /// </summary>
    public string GetValueFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName)
    {

      LogWriter.Debug(String.Format("GetValueFromConfiguredPath:JsonValue dataTypeName[{0}]", dataTypeName));

      var valueString = "";

      if (config != null)
      {

        try
        {
          if (config.Type.Equals("RootNode"))
          {
            LogWriter.Debug("RootNode");
            valueString = GetValueFromJsonRootNode(jsonData, config.ElementPath, dataTypeName);
          }
          if (config.Type.Equals("RootNodeArray"))
          {
            LogWriter.Debug("RootNodeArray");
            valueString = GetValueFromJsonRootNodeArray(jsonData, config.ElementPath, config.AttributeName, config.MultiValueSeparator,dataTypeName);
          }
          if (config.Type.Equals("Path"))
          {
            LogWriter.Debug("Path");
            valueString = GetValueFromJsonPath(jsonData, config.ElementPath, dataTypeName);
          }
          // Each comma-separated entry is a dotted path for GetValueFromJsonPath, combined the
          // same way as the HTML MultiPath: a Mask such as "{0} - {1}" puts them in order, and
          // without a Mask they are joined with nothing between them.
          if (config.Type.Equals("MultiPath"))
          {
            LogWriter.Debug("MultiPath");
            var subValues = new List<string>();
            foreach (var path in config.ElementPath.Split(','))
            {
              subValues.Add(GetValueFromJsonPath(jsonData, path, dataTypeName));
            }
            if (!String.IsNullOrEmpty(config.Mask))
            {
              valueString = String.Format(config.Mask, subValues.ToArray());
            }
            else
            {
              valueString = String.Join("", subValues);
            }
          }
          else
          {
            // Here the Mask applies even when nothing was found, so Mask "{0} min" on a missing
            // value yields " min", which the string stage later trims to "min".
            if (!String.IsNullOrEmpty(config.Mask))
            {
              LogWriter.Debug("NOT MultiPath with a Mask");
              valueString = String.Format(config.Mask, valueString);
            }
          }
          LogWriter.Debug("Process the rest");
          valueString = GetValueFromConfiguredPath(valueString, config, dataTypeName);
        }
        catch (ContentFetchException contentFetchException)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(contentFetchException, contentFetchException.URL, true));
        }
        catch (Exception exception)
        {
          // The second log line records the full item config, so a failing entry can be found from
          // the log alone.
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed getting value from JSON data in configured path", false));
          LogWriter.Error(String.Format("Type[{0}] ElementPath[{1}] dataTypeName[{2}] AttributeName[{3}] MultiValueSeparator[{4}] Mask[{5}]", config.Type, config.ElementPath, dataTypeName, config.AttributeName, config.MultiValueSeparator, config.Mask));
        }
      }
      LogWriter.Debug(String.Format("Return [{0}]", valueString));
      return valueString;
    }

    /// <summary>
    /// Shared finishing stage for every extracted value. The four source types below replace the
    /// incoming value, and the remaining steps then run in a fixed order. With a null config the
    /// value passes through unchanged but is still cached under dataTypeName.
    /// </summary>
    internal string GetValueFromConfiguredPath(string returnValue, TrackDataItemConfig config, string dataTypeName)
    {
      LogWriter.Debug(String.Format("GetValueFromConfiguredPath:string dataTypeName[{0}]", dataTypeName));
      
      if (config != null)
      {
        try
        {
          // The fixed text comes from AttributeName, and the "OtherValue" type likewise names the
          // cached data type through AttributeName.
          if (config.Type.Equals("FixedValue"))
          {
            returnValue = GetValueFromFixedValue(config.AttributeName);
          }
          if (config.Type.Equals("OtherValue"))
          {
            returnValue = GetValueFromOtherValue(config.AttributeName);
          }
          if (config.Type.Equals("CurrentURL"))
          {
            returnValue = CurrentUrl;
          }
          if (config.Type.Equals("PerRequestURL"))
          {
            returnValue = PerRequestUrl;
          }

          // Prefix goes on before Suffix, and both come before the affiliate tag and decoding, so
          // Prefix "Mix: " and Suffix "!" on "Deep" give "Mix: Deep!".
          if (!String.IsNullOrEmpty(config.Prefix))
          {
            returnValue = config.Prefix + returnValue;
          }
          if (!String.IsNullOrEmpty(config.Suffix))
          {
            returnValue = returnValue + config.Suffix;
          }
          if (config.AddAffiliateTag)
          {
            returnValue = AddAffiliateTag(returnValue);
          }
          if (config.SwitchCommaSeparatedNameParts)
          {
            returnValue = SwitchNameParts(returnValue);
          }
          if (config.DecodeHtmlEntities)
          {
            returnValue = StringHelper.DecodeHTMLEntities(returnValue);
          }
          // An empty genre becomes "Unspecified" before post-processing, so post-process steps for
          // Genre see that text rather than an empty string.
          if (dataTypeName.Equals("Genre") && string.IsNullOrEmpty(returnValue))
          {
            returnValue = "Unspecified";
          }
          if (config.PostProcessing != null && config.PostProcessing.Count > 0)
          {
            returnValue = PerformPostProcessing(returnValue, config.PostProcessing);
          }
          if (config.CompleteAsUrl)
          {
            returnValue = EnsureURLIsComplete(returnValue);
          }
          if (config.CompleteAsPerRequestUrl)
          {
            returnValue = EnsureURLIsCompleteFromPerRequest(returnValue);
          }
          if (config.CompleteAsCurrentPageUrl)
          {
            returnValue = EnsureURLIsCompleteFromCurrentURL(returnValue);
          }
            
          // Trimming comes after URL completion, and FallbackValue is only used when the trimmed
          // result is empty, so a value of spaces alone also falls back.
          returnValue = returnValue.Trim();

          // The fallback is applied last, so it skips prefixes, post-processing and URL
          // completion.
          if (!String.IsNullOrEmpty(config.FallbackValue) && string.IsNullOrEmpty(returnValue))
          {
            returnValue = config.FallbackValue;
          }
        }
        catch (ContentFetchException contentFetchException)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(contentFetchException, contentFetchException.URL, true));
        }
        catch (Exception exception)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, false));
        }
      }

      // Every call overwrites the entry for dataTypeName, including calls whose steps threw, so
      // later "OtherValue" lookups see the latest value.
      if (!TrackDataCache.ContainsKey(dataTypeName))
      {
        TrackDataCache.Add(dataTypeName, returnValue);
      }
      else
      {
        TrackDataCache[dataTypeName] = returnValue;
      }
      
      return returnValue;
    }

    /// <summary>
    /// Runs the steps in list order, and each step works on the previous step's output. Match and
    /// Value are per-step arguments whose meaning depends on Type. An "if-various-artists" step on
    /// a non-compilation ends the chain early.
    /// </summary>
    protected string PerformPostProcessing(string source, List<PostProcess> processes)
    {
      var complete = false;
      foreach (var process in processes)
      {
        // With CurrentTrackNumber 3 and TracksThisBatch 10, the tokens become "2" for
        // __ZEROBASEDTRACKNUMBER__, "3" for __TRACKNUMBER__ and "10" for __BATCHTRACKCOUNT__. The
        // zero-based token must be replaced first because its name contains "__TRACKNUMBER__".
        var zeroBasedCurrentTrackNumber = CurrentTrackNumber - 1;
        var match = process.Match.Replace("__ZEROBASEDTRACKNUMBER__",zeroBasedCurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        match = match.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        match = match.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));

        var newValue = process.Value.Replace("__ZEROBASEDTRACKNUMBER__", zeroBasedCurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        newValue = newValue.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        newValue = newValue.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));

        // The tokens are also replaced in the value itself, so a template produced by an earlier
        // step (for example a URL) gets the track numbers before later steps use it.
        source = source.Replace("__ZEROBASEDTRACKNUMBER__", zeroBasedCurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        source = source.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
        source = source.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));


        // Types are compared in lower case. An unknown type is logged and leaves the value
        // unchanged, and the remaining steps still run.
        switch (process.Type.ToLower())
        {
          case "capitalise":
            source = StringHelper.Capitalise(source, false);
            break;
          case "remove-parameters-from-url":
            var struc = new URLStructure(source);
            source = struc.GetBaseUrl();
            break;
          case "replace":
            source = source.Replace(match, newValue);
            break;
          // Keeps the text before the first occurrence of Match, or up to its end when Value is
          // "include". "Title (Remix)" with Match " (" gives "Title", or "Title (" with include.
          // When Match is absent, the value is unchanged.
          case "takebefore":
            var takeBeforePosition = source.IndexOf(match, StringComparison.Ordinal);
            if (takeBeforePosition > -1)
            {
              var startPosition = takeBeforePosition;
              if (!String.IsNullOrEmpty(newValue) && newValue.Equals("include"))
              {
                startPosition += match.Length;
              }
              source = source.Substring(0, startPosition);
            }
            break;
          // Same as takebefore but cuts at the last occurrence, so "a-b-c" with Match "-" gives
          // "a-b".
          case "takebeforelast":
            var takeBeforeLastPosition = source.LastIndexOf(match, StringComparison.Ordinal);
            if (takeBeforeLastPosition > -1)
            {
              var startPosition = takeBeforeLastPosition;
              if (!String.IsNullOrEmpty(newValue) && newValue.Equals("include"))
              {
                startPosition += match.Length;
              }
              source = source.Substring(0, startPosition);
            }
            break;
          // Keeps the text after the first occurrence of Match: "Artist - Title" with Match " - "
          // gives "Title", or " - Title" when Value is "include". When Match is absent, the value
          // is unchanged.
          case "takeafter":
            var takeAfterStartPosition = source.IndexOf(match, StringComparison.Ordinal);
            if (takeAfterStartPosition > -1)
            {
              var startPosition = takeAfterStartPosition + match.Length;
              if (!String.IsNullOrEmpty(newValue) && newValue.Equals("include"))
              {
                startPosition -= match.Length;
              }
              source = source.Substring(startPosition);
            }
            break;
          // Cuts at the last occurrence, so "a/b/c" with Match "/" gives "c".
          case "takeafterlast":
            var takeAfterLastStartPosition = source.LastIndexOf(match, StringComparison.Ordinal);
            if (takeAfterLastStartPosition > -1)
            {
              var startPosition = takeAfterLastStartPosition + match.Length;
              if (!String.IsNullOrEmpty(newValue) && newValue.Equals("include"))
              {
                startPosition -= match.Length;
              }
              source = source.Substring(startPosition);
            }
            break;
          // Match names the input format and Value the output format; parse errors in the
          // "seconds" input are not caught there and surface in the caller's catch.
          case "convert-timespan":
            source = PerformTimespanConversion(match, newValue, source);
            break;
          // The current value is the URL to fetch, Match is how to read the response, and Value is
          // the JSON path or pattern.
          case "get-from-url":
            source = PerformGetFromURL(match, newValue, source, process.ScrapeConfig);
            break;
          // The current value is not fetched; the URL comes from ActivePreviewTrack's entry for
          // this datasource.
          case "get-from-moreinfourl":
            source = PerformGetFromMoreInfoURL(match, newValue, source, process.ScrapeConfig);
            break;
          // Match names the function and Value holds the divisor.
          case "math":
            source = PerformMathsConversion(match, newValue, source);
            break;
          case "decode-url":
            source = PerformDecodeUrl(source);
            break;
          // The current value is the JSON text and Match is the path; a failure here yields "".
          case "parse-json":
            source = PerformParseJson(source, match);
            break;
          // Match is the text to add. When Value is "if-not-empty", an empty value stays empty
          // instead of becoming the prefix alone; add-suffix works the same way.
          case "add-prefix":
            if (newValue.Equals("if-not-empty") && String.IsNullOrEmpty(source))
            {
              break;
            }
            source = match + source;
            break;
          case "add-suffix":
            if (newValue.Equals("if-not-empty") && String.IsNullOrEmpty(source))
            {
              break;
            }
            source = source + match;
            break;
          // On a compilation this step does nothing. Otherwise the loop stops after it, so the
          // steps listed after it apply only to compilations.
          case "if-various-artists":
            if (IsCompilation)
            {
              break;
            }
            complete = true;
            break;
          // Replaces the value with the cached value for data type Match, or "" if none has been
          // extracted yet, so the order in which data types are extracted matters.
          case "get-from-othervalue":
            source = GetValueFromOtherValue(match);
            break;
          case "add-from-othervalue":
            source += GetValueFromOtherValue(match);
            break;
          case "add-string":
            source += match;
            break;
          // Parses the saved context or page source and runs ScrapeConfig through the HTML
          // extractor. That call also overwrites CurrentRawContextSource and caches its result
          // under "PostProcessScrapeHtml".
          case "scrape-html":
            HtmlDocument sourceHtml = new HtmlDocument();
            sourceHtml.LoadHtml(match.Equals("context") ? CurrentRawContextSource : CurrentRawPageSource);
            source = GetValueFromConfiguredPath(sourceHtml.DocumentNode, process.ScrapeConfig, "PostProcessScrapeHtml");
            break;
          case "complete-as-url":
            source = EnsureURLIsComplete(source);
            break;
          // Match is handed to the helper together with the value.
          case "take-just-numbers":
            source = StringHelper.ExtractNumbersFromString(source, match);
            break;
          // Nothing is done beyond the token replacement above, so this type only fills the track
          // tokens into the value.
          case "parse-tokens":
            break;
          default:
            LogWriter.Error("Unknown PostProcessingType[" + process.Type + "]");
            break;
        }
        // Set only by "if-various-artists"; the steps after it in the list are skipped.
        if (complete)
        {
          break;
        }
      }
      return source;
    }

    protected string PerformDecodeUrl(string sourceToDecode)
    {
      return StringHelper.URLDecode(sourceToDecode);
    }

    /// <summary>
    /// Turns a duration text into an output value. "seconds" takes a whole number, so "90" becomes
    /// 90 seconds, and "int-then-unit" takes text such as "3 weeks". The only output format is
    /// "now-backwards-to-date"; any other returns "". Every unrecognised input is logged and
    /// returns "".
    /// </summary>
    protected string PerformTimespanConversion(string inputFormat, string outputFormat, string sourceToConvert)
    {

      LogWriter.Debug(String.Format("Converting InputFormat[{0}] OutputFormat[{1}] SourceToConvert[{2}]", inputFormat, outputFormat, sourceToConvert));
      
      var output = "";
      TimeSpan inputSpan;

      switch (inputFormat.ToLower())
      {
        case "seconds":
          inputSpan = new TimeSpan(0, 0, 0, int.Parse(sourceToConvert));
          break;
        case "int-then-unit":
          // Split on single spaces after lowering case: "3 Weeks" works, while "3  weeks" (two
          // spaces) or the singular "1 week" fails and returns "".
          var spaceParts = sourceToConvert.ToLower().Split(' ');
          if (spaceParts.Length == 2)
          {
            var valueString = spaceParts[0];
            var timeUnit = spaceParts[1];
            int intValue;
            if (int.TryParse(valueString, out intValue))
            {
              switch (timeUnit)
              {
                case "days":
                  inputSpan = new TimeSpan(intValue, 0, 0, 0);
                  break;
                case "weeks":
                  inputSpan = new TimeSpan((intValue * 7), 0, 0, 0);
                  break;
                case "months":
                  // A month counts as 31 days, so "2 months" goes back 62 days.
                  inputSpan = new TimeSpan((intValue * 31), 0, 0, 0);
                  break;
                default:
                  LogWriter.Error(String.Format("Unknown source timespan unit[{0}] in TimeSpan Conversion", timeUnit));
                  return output;
              }
            }
            else
            {
              LogWriter.Error(String.Format("Failed parsing [int-then-unit] INT out of ValueString[{0}]", valueString));
              return output;
            }
          }
          else
          {
            LogWriter.Error(String.Format("Failed parsing [int-then-unit] values out of Source[{0}]", sourceToConvert));
            return output;
          }
          break;
        default:
          LogWriter.Error("Unknown PostProcessingConversion InputFormat[" + inputFormat + "]");
          return output;
      }

      // "2 days" yields the moment two days before now, written in invariant culture as
      // "MM/dd/yyyy HH:mm:ss".
      switch (outputFormat.ToLower())
      {
        case "now-backwards-to-date":
          var newDate = DateTime.Now;
          newDate = newDate.Subtract(inputSpan);
          output = newDate.ToString(CultureInfo.InvariantCulture);
          break;
      }

      LogWriter.Debug(String.Format("ConversionResult[{0}]", output));
      return output;
    }

    /// <summary>
    /// Applies a division to a number or price text; unknown functions are logged and return "".
    /// Bad numbers make decimal.Parse or double.Parse throw, and a zero decimal divisor throws a
    /// DivideByZeroException; none of these are caught here.
    /// </summary>
    protected string PerformMathsConversion(string functionToPerform, string valueString, string sourceToConvert)
    {
      LogWriter.Debug(String.Format("Maths Conversion Function[{0}] SourceToConvert[{1}]", functionToPerform, sourceToConvert));
      var output = "";
      switch (functionToPerform.ToLower())
      {
        case "divide":
          // Both numbers are read in invariant culture, so "1.29" and a "0.5" divisor read the
          // same where the decimal separator is a comma.
          decimal quotient = (decimal.Parse(sourceToConvert, CultureInfo.InvariantCulture)/decimal.Parse(valueString, CultureInfo.InvariantCulture));
          output = quotient.ToString(CultureInfo.InvariantCulture);
          break;
        // Parses the price with its currency symbol, divides it as a double and puts the symbol
        // back, so "£2.58" divided by "2" gives "£1.29". A price of zero or below yields "".
        case "currency-divide":
          var convertedPriceData = ConvertRawPriceToCurrency(sourceToConvert);
          if (convertedPriceData != null)
          {
            if (convertedPriceData.Price > 0)
            {
              var newPrice = (convertedPriceData.Price / double.Parse(valueString, CultureInfo.InvariantCulture));
              output = convertedPriceData.CurrencyIndicator + newPrice.ToString(CultureInfo.InvariantCulture);
            }
          }
          break;
        default:
          LogWriter.Error("Unknown PostProcessingMaths functionToPerform[" + functionToPerform + "]");
          return output;
      }
      LogWriter.Debug(String.Format("ConversionResult[{0}]", output));
      return output;
    }


    /// <summary>
    /// A path containing a dot is walked segment by segment; otherwise it is a single root key.
    /// Null input becomes an empty document, which fails to load, so the result is "".
    /// </summary>
    protected string PerformParseJson(string sourceData, string dataElementPath)
    {
      try
      {
        var parsed = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(sourceData ?? "")));
        if (dataElementPath.Contains("."))
        {
          return GetValueFromJsonPath(parsed, dataElementPath, "ParseJson" + dataElementPath);
        }
        return GetValueFromJsonRootNode(parsed, dataElementPath, "ParseJson" + dataElementPath);
      }
      catch (Exception exception)
      {
        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, string.Format("Failed parsing from JSON string [{0}] path [{1}]", sourceData, dataElementPath),false));
        return "";
      }
    }

    /// <summary>
    /// Fetches the value as a URL and reads the response in the format Match names. An empty URL
    /// returns "" without any request.
    /// </summary>
    protected string PerformGetFromURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig)
    {
      if (!String.IsNullOrEmpty(sourceURL))
      {
        LogWriter.Debug(String.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceUL[{2}]", inputFormat, dataElementPath, sourceURL));

        string response;
        // Cached responses are reused only when non-empty, so a URL that returned nothing is
        // requested again next time.
        if (GetFromUrlCache.ContainsKey(sourceURL) && !String.IsNullOrEmpty(GetFromUrlCache[sourceURL]))
        {
          response = GetFromUrlCache[sourceURL];
        }
        else
        {
          // When the shared fetcher is busy, a new default-constructed fetcher is used; the user
          // agent set in this class's constructor is applied only to the shared one.
          response = ((!ContentFetcher.IsDownloading) ? ContentFetcher.GetContent(sourceURL) : new ContentFetcher().GetContent(sourceURL));
          GetFromUrlCache[sourceURL] = response;
        }

        // We use PerRequest strings to complete any incompleteURLs - if we use the perRequestDomainUrl blindly and a post process beyond this point tries to complete a URL, the domain will be set incorrectly
        PerRequestUrl = sourceURL;
        // PerRequestUrl and PerRequestDomain are set on cache hits too, and they remain after this
        // call, so later CompleteAsPerRequestUrl steps and "PerRequestURL" items use this
        // request's domain and URL.
        var sourceStructure = new URLStructure(sourceURL);
        PerRequestDomain = sourceStructure.GetDomainUrl();

        var output = "";
        // The "parse-json" format follows the same path rules as PerformParseJson, but its load
        // errors are not caught here. "parse-string" falls back to the whole response when the
        // regex helper returns null. An unknown format logs and returns "".
        switch (inputFormat.ToLower())
        {
          case "parse-json":
            var responseJson = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(response ?? "")));
            if (dataElementPath.Contains("."))
            {
              output = GetValueFromJsonPath(responseJson, dataElementPath, "GetFromURL" + sourceURL);
            }
            else
            {
              output = GetValueFromJsonRootNode(responseJson, dataElementPath, "GetFromURL" + sourceURL);
            }
            break;
          case "parse-html":
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(response);
            output = GetValueFromConfiguredPath(htmlDoc.DocumentNode, scrapeConfig, "GetFromURL" + sourceURL);
            break;
          case "parse-string":
            output = StringHelper.ExtractFromStringUsingRegex(response, dataElementPath) ?? response;
            break;
          case "raw-response":
            output = response;
            break;
          default:
            LogWriter.Error("Unknown PostProcessingGetFromURL InputFormat[" + inputFormat + "]");
            break;
        }
        LogWriter.Debug(String.Format("GetFromURL Result Length[{0}]", output.Length));
        return output;
      }
      return "";
    }


    /// <summary>
    /// Fetches the page at the active track's URL for this datasource, without caching. The
    /// incoming sourceURL is only logged. With no active track, no matching source or an empty URL,
    /// the result is "".
    /// </summary>
    protected string PerformGetFromMoreInfoURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig)
    {
      var moreInfoURL = string.Empty;

      if (ActivePreviewTrack != null)
      {
        var trackSource = ActivePreviewTrack.GetSourceForSourceName(Name);

        if (trackSource != null)
        {
          moreInfoURL = trackSource.URL;
        }
      }
      
      if (!String.IsNullOrEmpty(moreInfoURL))
      {
        LogWriter.Debug(String.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceURL[{2}]  MoreInfoURL[{3}]", inputFormat, dataElementPath, sourceURL, moreInfoURL));

        string response = ((!ContentFetcher.IsDownloading) ? ContentFetcher.GetContent(moreInfoURL) : new ContentFetcher().GetContent(moreInfoURL));

        // We use PerRequest strings to complete any incompleteURLs - if we use the perRequestDomainUrl blindly and a post process beyond this point tries to complete a URL, the domain will be set incorrectly
        PerRequestUrl = moreInfoURL;
        var sourceStructure = new URLStructure(moreInfoURL);
        PerRequestDomain = sourceStructure.GetDomainUrl();

        var output = "";
        switch (inputFormat.ToLower())
        {
          case "replace-params-in-source":
            output = StringHelper.ExtractFromStringUsingRegex(response, dataElementPath) ?? response;
        break;
          default:
            LogWriter.Error("Unknown PostProcessingGetFromMoreInfoURL InputFormat[" + inputFormat + "]");
            break;
        }
        LogWriter.Debug(String.Format("GetFromMoreInfoURL Result Length[{0}]", output.Length));
        return output;
      }
      return "";
    }

    /// <summary>
    /// Swaps a two-part comma-separated name: "Smith, John" gives " John Smith", which is then
    /// trimmed to "John Smith". A name with no comma or with more than one comma is returned
    /// unchanged.
    /// </summary>
    protected string SwitchNameParts(string name)
    {
      if (name.IndexOf(",", StringComparison.Ordinal) > -1)
      {
        LogWriter.Debug("Switching name parts in [" + name + "]");
        var parts = name.Split(',');
        if (parts.Length == 2)
        {
          name = (parts[1] + " " + parts[0]).Trim();
          LogWriter.Debug("Switched name parts to [" + name + "]");
        }
      }
      return name;
    }

    /// <summary>
    /// An empty cached entry counts as missing. This class never clears TrackDataCache, so a data
    /// type not extracted for the current item can still return a value from an earlier one.
    /// </summary>
    public string GetValueFromOtherValue(string otherValueKey)
    {
      if (TrackDataCache.ContainsKey(otherValueKey) && !String.IsNullOrEmpty(TrackDataCache[otherValueKey]))
      {
        return TrackDataCache[otherValueKey];
      }
      return "";
    }

    public string GetValueFromFixedValue(string fixedValue)
    {
      return fixedValue;
    }
    
    /// <summary>
    /// Reads one top-level key. JsonValue.ToString gives JSON text, so a string comes back quoted
    /// and CleanJsonValue strips the quotes. Any exception from indexing is logged and gives "".
    /// </summary>
    public string GetValueFromJsonRootNode(JsonValue jsonData, string nodeName, string dataTypeName)
    {
      try
      {
        if (jsonData[nodeName] != null)
        {
          return CleanJsonValue(((jsonData[nodeName]).ToString()));
        }
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting value for [" + dataTypeName + "] from JsonRootNode[" + nodeName + "]", false));
      }
      return "";
    }

    /// <summary>
    /// Turns JSON text into a plain value: the serialised string "AC\/DC" becomes AC/DC. Only one
    /// quote is removed from each end, other escapes stay as they are, and numbers pass through
    /// unchanged.
    /// </summary>
    private static string CleanJsonValue(string value)
    {
      if (!String.IsNullOrEmpty(value))
      {
        value = value.Replace("\\/", "/").Trim();
        if (value.StartsWith("\""))
        {
          value = value.Substring(1);
        }
        if (value.EndsWith("\""))
        {
          value = value.Substring(0, value.Length - 1);
        }
        return value;
      }
      return value;
    }

    /// <summary>
    /// Collects one field from every object in a top-level array and joins the values with the
    /// separator. For [{"name":"A"},{"name":"B"}] with field "name" and separator ",", the result
    /// is "A,B".
    /// </summary>
    public string GetValueFromJsonRootNodeArray(JsonValue jsonData, string arrayName, string dataName, string separator, string dataTypeName)
    {
      LogWriter.Debug(String.Format("GetValueFromJsonRootNodeArray arrayName[{0}] dataName[{1}] separator[{2}] dataTypeName[{3}]",arrayName,dataName, separator, dataTypeName));
      
      try
      {
        if (jsonData[arrayName] != null)
        {
          var rawData = new List<string>();

          // Entries whose field is absent or empty after cleaning are skipped, so they leave no
          // empty slot in the joined text.
          foreach (KeyValuePair<string, JsonValue> attributeData in jsonData[arrayName])
          {
            var arrayEntry = (JsonObject)attributeData.Value;
            if (arrayEntry[dataName] != null && !String.IsNullOrEmpty(CleanJsonValue(((arrayEntry[dataName]).ToString()))))
            {
              rawData.Add(CleanJsonValue((arrayEntry[dataName]).ToString()));
            }
          }
          return String.Join(separator, rawData);
        }
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting values for [" + dataTypeName + "] from JsonRootNodeArray[" + arrayName + "]", false));
      }
      return "";
    }

    /// <summary>
    /// Walks a dotted path in which each segment is a key, a key with an index such as "tracks[2]",
    /// or a bare number used as an index. "data.tracks[2].title" reads the title of the third
    /// element of data.tracks, and "results.0.id" indexes with 0.
    /// </summary>
    public string GetValueFromJsonPath(JsonValue jsonData, string path, string dataTypeName)
    {
      var jsonItem = jsonData;
      try
      {
        // Once a step yields null, the remaining segments are skipped and the result is "".
        foreach (var pathPart in path.Split('.'))
        {
          //break the path into stuff like "limits[5]"
          var arrayPositionInt = -1;
          string arrayName = null;
          if (pathPart.Contains("["))
          {
            var arrayParts = pathPart.Split('[');
            arrayName = arrayParts[0];
            var arrayPosition = arrayParts[1].Replace("]", "");
            // A failed parse sets the index to 0, so "items[]" or "items[x]" reads the first
            // element.
            int.TryParse(arrayPosition, out arrayPositionInt);
          }
          else
          {
            int testParse;
            if (int.TryParse(pathPart, out testParse)) // just a number not an array name
            {
              arrayPositionInt = testParse;
            }
          }
          if (arrayPositionInt > -1)
          {
            if (!String.IsNullOrEmpty(arrayName))
            {
              if (jsonItem != null)
              {
                jsonItem = jsonItem[arrayName][arrayPositionInt];
              }
            }
            else
            {
              if (jsonItem != null)
              {
                jsonItem = jsonItem[arrayPositionInt];
              }
            }
          }
          else
          {
            if (jsonItem != null)
            {
              jsonItem = jsonItem[pathPart];
            }
          }
        }
        var output = "";
        if (jsonItem != null)
        {
          output = CleanJsonValue(((jsonItem).ToString()));
        }
        return output;
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + path + "]", false));
      }
      return "";
    }

    /// <summary>
    /// Joins the inner text of every node the XPath matches with commas, leaving out empty texts.
    /// The joined text is not entity-decoded here; the string stage decodes it when
    /// DecodeHtmlEntities is set.
    /// </summary>
    public string GetValuesFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName)
    {
      try
      {
        if (htmlNode.SelectNodes(xPath) != null)
        {
          var rawData = new List<string>();
          foreach (HtmlNode node in htmlNode.SelectNodes(xPath))
          {
            if (!String.IsNullOrEmpty(node.InnerText))
            {
              rawData.Add(node.InnerText);
            }
          }
          // When nothing non-empty was found, the code falls through to the single-node read,
          // which decodes the first match's text.
          if (rawData.Count > 0)
          {
            return String.Join(",", rawData.ToArray());
          }
        }
        if (htmlNode.SelectSingleNode(xPath) != null)
        {
          return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);
        }
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]", false));
      }
      return "";
    }

    /// <summary>
    /// Returns the decoded inner text of the first match; no match, or an invalid XPath (which is
    /// logged), gives "".
    /// </summary>
    public string GetValueFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName)
    {
      try
      {
        if (htmlNode.SelectSingleNode(xPath) != null)
        {
          return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);
        }
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]", false));
      }
      return "";
    }

    /// <summary>
    /// AttributeName may list alternatives separated by "|", for example "data-src|src". They are
    /// tried in order on the first node the XPath matches, and the first non-empty value wins,
    /// decoded.
    /// </summary>
    public string GetValueFromHtmlNodeAttribute(HtmlNode htmlNode, string xPath, string attributeName, string dataTypeName)
    {
      var attributeNames = new List<string>();
      if (attributeName.IndexOf("|", StringComparison.Ordinal) > -1)
      {
        attributeNames = attributeName.Split('|').ToList();
      }
      else
      {
        attributeNames.Add(attributeName);
      }
      try
      {
        if (htmlNode.SelectSingleNode(xPath) != null)
        {
          foreach (var thisAttributeName in attributeNames)
          {
            HtmlAttribute contentAttribute = htmlNode.SelectSingleNode(xPath).Attributes[thisAttributeName];
            if (contentAttribute != null && !String.IsNullOrEmpty(contentAttribute.Value))
            {
              return StringHelper.DecodeHTMLEntities(contentAttribute.Value);
            }
          }
        }
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exception, "Failed extracting AttributeValue for [" + dataTypeName + "] from XPath[" + xPath + "] AttName[" + attributeName + "]", false));
      }
      return "";
    }

    #endregion Value Extraction from HTML

    #region Base Methods

    /// <summary>
    /// Both cart URLs pass through AddAffiliateTag, which leaves a null URL null.
    /// </summary>
    public string GetViewCartURL()
    {
      return AddAffiliateTag(ViewCartURL);
    }

    public string GetCartLoginURL()
    {
      return AddAffiliateTag(CartLoginURL);
    }

    /// <summary>
    /// AffiliateTag is the query parameter name and AffiliateId its value: with tag "ref" and id
    /// "abc", the URL gets ref=abc. Null URLs, a false UseAffiliateTag or an empty tag leave the
    /// URL as it is.
    /// </summary>
    public string AddAffiliateTag(string url)
    {
      if (url != null && (UseAffiliateTag & !String.IsNullOrEmpty(AffiliateTag)))
      {
        URLStructure struc = Utils.GetStructureFromURL(url);
        struc.UpdateParameter(AffiliateTag, AffiliateId);
        return struc.GetUrl();
      }
      return url;
    }

    /// <summary>
    /// True when both ViewCartURL and AddToCartURL are set, or whenever CanUseShoppingCart is true,
    /// whatever the URLs are.
    /// </summary>
    public bool CanPurchase()
    {
      // If we can't do it manually, or we can't do it automatically we can't purchase..
      return ((!String.IsNullOrEmpty(ViewCartURL) && !String.IsNullOrEmpty(AddToCartURL)) || CanUseShoppingCart);
    }

    /// <summary>
    /// Uses this store's price for the track, ignoring format, and fills __CATNO__ and __FORMAT__.
    /// When no such price exists or its catalog number is empty, the result is null.
    /// </summary>
    internal virtual string GetAddTrackToCartURL(DLL_Track track, bool lossless)
    {
      // Get the CatNumber, if there is one..
      DLL_TrackPrice trackPrice = null;
      // The loop keeps going after a match, so when the track has several prices from this store,
      // the last one listed is used.
      foreach (DLL_TrackPrice price in track.Prices)
      {
        if (price.Source.Equals(Name))
        {
          trackPrice = price;
        }
      }
      if (trackPrice != null && !String.IsNullOrEmpty(trackPrice.CatNumber))
      {
        // AddToCartURL must be set here; this line is only reached when a price with a catalog
        // number was found.
        string addToCartString = AddToCartURL.Replace("__CATNO__", trackPrice.CatNumber);
        addToCartString = ReplaceFormatToken(addToCartString, lossless);

        if (AddToCartSuppressAffiliateTag)
        {
          return addToCartString;
        }

        return AddAffiliateTag(addToCartString);
      }
      return null;
    }

    /// <summary>
    /// Cart URLs use "wav" or "mp3", unlike ParseTokensIntoURL, which fills the same token with
    /// "wav" or "mp3_192" in listing URLs.
    /// </summary>
    internal virtual string ReplaceFormatToken(string url, bool lossless)
    {
      return url.Replace(@"__FORMAT__", lossless ? "wav" : "mp3");
    }

    /// <summary>
    /// For each track, takes the catalog number of its last price from this store in the wanted
    /// format. Tracks without such a price are skipped, so the list can be shorter than the input;
    /// it keeps the input order.
    /// </summary>
    internal virtual List<string> GetAddTracksToCartCatNumberList(List<DLL_Track> tracks, bool lossless)
    {
      var catNumberList = new List<string>();

      // Loop tracks for the respective CATALOG NUMBER..
      foreach (DLL_Track track in tracks)
      {
        DLL_TrackPrice requiredTrackPrice = null;
        foreach (DLL_TrackPrice trackPrice in track.Prices)
        {
          if (trackPrice.Source.Equals(Name) && Utils.TrackFormatMatches(trackPrice.Format, lossless, true))
          {
            requiredTrackPrice = trackPrice;
          }
        }

        if (requiredTrackPrice != null)
        {
          catNumberList.Add(requiredTrackPrice.CatNumber);
        }
      }
      return catNumberList;
    }

    /// <summary>
    /// The track's price from this store in the wanted format, else its first price from this store
    /// </summary>
    internal DLL_TrackPrice GetCartPrice(DLL_Track track, bool lossless)
    {
      return track.Prices.Find(p => p.Source.Equals(Name) && Utils.TrackFormatMatches(p.Format, lossless, true)) ?? track.Prices.Find(p => p.Source.Equals(Name));
    }

    /// <summary>
    /// Base behaviour is no multi-track cart URL; subclasses can override it to return one.
    /// </summary>
    internal virtual string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
    {
      return null;
    }

    public bool SupportsLosslessFormat()
    {
      return (!LosslessChargeType.Equals(LosslessChargeType.not_available));
    }

    /// <summary>
    /// ChunkCursor also indexes DatasourceEndpoints. The two lists only step together when
    /// Initialise adds one endpoint per genre (per-genre URLs with a single base URL). Past the end
    /// of ActiveGenres, this returns null.
    /// </summary>
    public string GetCurrentGenre()
    {
      if (ChunkCursor < ActiveGenres.Count)
      {
        return (ActiveGenres[ChunkCursor]);
      }
      return (null);
    }

    /// <summary>
    /// The flag is combined with CanSearch, so a datasource that cannot search stays off even when
    /// asked to turn on; rechecking prices works the same way below.
    /// </summary>
    public void SetUseWhenSearching(bool useWhenSearching)
    {
      UseWhenSearching = (CanSearch & useWhenSearching);
    }

    public bool UseForSearching()
    {
      return CanSearch && UseWhenSearching;
    }

    public void SetUseWhenRecheckingPrices(bool useWhenRecheckingPrices)
    {
      UseWhenRecheckingPrices = (CanRecheckPrices & useWhenRecheckingPrices);
    }

    public bool UseForRecheckingPrices()
    {
      return CanRecheckPrices && UseWhenRecheckingPrices;
    }

    /// <summary>
    /// Keeps the caller's dictionary itself, not a copy, so later changes by the caller take effect
    /// here. Endpoints and ActiveGenres only reflect it after Initialise runs again. A null
    /// argument throws at the log line.
    /// </summary>
    public void SetSupressedGenres(Dictionary<string, bool> setSupressedGenres)
    {
      SupressedGenres = setSupressedGenres;
      LogWriter.Debug(SupressedGenres.Count + "/" + Genres.Count + " supressed genres set");
    }

    public bool FollowRequired()
    {
      return FollowRequiredForExtraData;
    }

    public string GetName()
    {
      return Name;
    }

    /// <summary>
    /// Prefixes BaseDatasourceDomain unless the URL already starts with it: with domain D,
    /// "/track/9" becomes D + "/track/9". Empty input or an empty domain returns the input
    /// unchanged.
    /// </summary>
    public string EnsureURLIsComplete(string sURL)
    {
      if (!String.IsNullOrEmpty(sURL) && !BaseDatasourceDomain.Equals("") && !sURL.StartsWith(BaseDatasourceDomain))
      {
        return (BaseDatasourceDomain + sURL);
      }
      return (sURL);
    }

    public string EnsureURLIsCompleteFromPerRequest(string sURL)
    {
      if (!String.IsNullOrEmpty(sURL) && !String.IsNullOrEmpty(PerRequestDomain) && !sURL.StartsWith(PerRequestDomain))
      {
        return (PerRequestDomain + sURL);
      }
      return (sURL);
    }

    /// <summary>
    /// The prefix is CurrentUrl reduced to its base by URLStructure, the same base the
    /// "remove-parameters-from-url" step produces, so relative paths attach to the current page's
    /// location.
    /// </summary>
    public string EnsureURLIsCompleteFromCurrentURL(string sURL)
    {
      if (!String.IsNullOrEmpty(sURL) && !String.IsNullOrEmpty(CurrentUrl) && !sURL.StartsWith(CurrentUrl))
      {
        URLStructure currentUrlStructure = new URLStructure(CurrentUrl);
        string currentStrippedUrl = currentUrlStructure.GetBaseUrl();
        return currentStrippedUrl + sURL;
      }
      return (sURL);
    }

    /// <summary>
    /// Rebuilds ActiveGenres and DatasourceEndpoints from the current suppression map. With
    /// per-genre URLs, genres House and Techno and base URLs B1 and B2 give endpoints in the order
    /// House-B1, House-B2, Techno-B1, Techno-B2. ChunkCursor is not reset here; ResetCursor does
    /// that.
    /// </summary>
    public void Initialise()
    {

      var sURLs = new List<String>();
      ActiveGenres.Clear();

      Dictionary<string, string> unsupressedGenres = GetUnsupressedGenres();

      foreach (KeyValuePair<string, string> selectedGenre in unsupressedGenres)
      {
        // Only __GenreString__ is replaced here, with the genre value; the key and value tokens
        // used for charts are left as they are.
        if (UseDifferentURLsPerGenre)
        {
          foreach (string sBaseDatasourceURL in BaseDatasourceURLs)
          {
            sURLs.Add(sBaseDatasourceURL.Replace("__GenreString__", selectedGenre.Value));
            LogWriter.Debug("Added datasource URL for genre [" + selectedGenre + "]");
          }
        }
        ActiveGenres.Add(selectedGenre.Key);
      }

      // Each base URL is used once, with all unsuppressed genre values joined by commas in place
      // of the token, for example "house,techno".
      if (!UseDifferentURLsPerGenre)
      {
        foreach (string sBaseDatasourceURL in BaseDatasourceURLs)
        {
          string datasource = sBaseDatasourceURL;
          if (datasource.Contains("__GenreString__"))
          {
            string genreString = StringHelper.StringListToString(unsupressedGenres.Values.ToList(), ",");
            LogWriter.Debug("Adding GenreFilterString[" + genreString + "] to Base URL[" + datasource + "]");
            datasource = datasource.Replace("__GenreString__", genreString);
          }
          sURLs.Add(datasource);
          LogWriter.Debug("Not using different URLs per genre so added base datasource URL[" + datasource + "]");
        }
      }

      SetDatasourceUrls(sURLs.ToArray());
      // Clears any pending next page, so the first GetTrackDataChunk call starts from an endpoint
      // itself.
      GenreMoreURL = "";
    }

    public Dictionary<string, bool> GetSupressedGenres()
    {
      return SupressedGenres;
    }

    public Dictionary<string, string> GetAllGenres()
    {
      return Genres;
    }

    /// <summary>
    /// A genre is kept unless its suppression flag is present and true.
    /// </summary>
    public Dictionary<string, string> GetUnsupressedGenres()
    {
      var activeGenres = new Dictionary<string, string>();
      foreach (KeyValuePair<string, string> supportedGenre in Genres)
      {
        if (!SupressedGenres.ContainsKey(supportedGenre.Key) || (SupressedGenres.ContainsKey(supportedGenre.Key) && !SupressedGenres[supportedGenre.Key] ))
        {
          activeGenres.Add(supportedGenre.Key, supportedGenre.Value);
        }
      }
      LogWriter.Debug(activeGenres.Count + "/" + Genres.Count + " unsupressed genres returned");
      return activeGenres;
    }

    /// <summary>
    /// True while the current endpoint still has a next page for GetTrackDataChunk to fetch.
    /// </summary>
    public bool GenreHasMore()
    {
      if (!String.IsNullOrEmpty(GenreMoreURL))
      {
        return (true);
      }
      return (false);
    }

    /// <summary>
    /// Drops the pending page and moves to the next endpoint; it always returns true.
    /// </summary>
    public bool CancelFetchingFromCurrentGenre()
    {
      GenreMoreURL = null;
      ChunkCursor++;
      return true;
    }

    public string GetLabel()
    {
      return Label;
    }

    public string GetDescription()
    {
      return Description;
    }

    public void SetNameLabelAndDescription(string sNewName, string sNewLabel, string sNewDescription)
    {
      Name = sNewName;
      Label = sNewLabel;
      Description = sNewDescription;
    }

    public void SetDatasourceUrls(string[] newDatasourceUrls)
    {
      DatasourceEndpoints = newDatasourceUrls;
    }

    /// <summary>
    /// Copies the current endpoints and adds one; DatasourceEndpoints must already be set, since
    /// AddRange throws on null.
    /// </summary>
    public void AddDatasourceUrl(string datasourceUrl)
    {
      var newUrls = new List<String>();
      newUrls.AddRange(DatasourceEndpoints);
      newUrls.Add(datasourceUrl);
      SetDatasourceUrls(newUrls.ToArray());
    }

    /// <summary>
    /// Restarts the walk at the first endpoint with no pending page.
    /// </summary>
    public void ResetCursor()
    {
      ChunkCursor = 0;
      GenreMoreURL = "";
    }

    public string[] DatasourceURLs()
    {
      return DatasourceEndpoints;
    }

    #endregion Base Methods

    /// <summary>
    /// Requires a title that is non-empty once the mix text is removed, an artist, a currency code,
    /// a price of zero or more (so free tracks pass), a more-info URL and, when PreviewUrlRequired
    /// is set, a preview URL. All failures are logged together.
    /// </summary>
    protected bool IsEnoughTrackData(string title, string artist, PriceData priceData, string previewURL, string moreInfoURL)
    {
      var testTitle = StringHelper.RemoveMixFromTrackName(title).Trim();
      var dataMissing = false;
      var missingFields = "";
      if (testTitle.Equals(""))
      {
        dataMissing = true;
        missingFields += "Title";
      }
      if (String.IsNullOrEmpty(artist))
      {
        dataMissing = true;
        missingFields += "Artist";
      }
      if (String.IsNullOrEmpty(priceData.CurrencyCode))
      {
        dataMissing = true;
        missingFields += "CurrencyCode";
      }
      if (priceData.Price < 0)
      {
        dataMissing = true;
        missingFields += "Price";
      }
      if (PreviewUrlRequired && String.IsNullOrEmpty(previewURL))
      {
        dataMissing = true;
        missingFields += "PreviewURL";
      }
      // This media check is independent of PreviewUrlRequired. It is skipped when restrictions are
      // relaxed or when the datasource follows a track page for extra data.
      if (!RelaxPreviewMediaRestrictions && !FollowRequired() && !StringHelper.MediaIsValidPreview(previewURL))
      {
        dataMissing = true;
        missingFields += "InvalidMediaInPreviewURL";  
      }
      if (String.IsNullOrEmpty(moreInfoURL))
      {
        dataMissing = true;
        missingFields += "MoreInfoURL";
      }
      // Field names are appended without separators, so a missing artist and more-info URL log as
      // "ArtistMoreInfoURL".
      if (dataMissing)
      {
        LogWriter.Warn("Critical data missing [" + GetName() + "][" + missingFields + "]");
        return (false);
      }
      return (true);
    }

    /// <summary>
    /// Returns no next page when the configuration stops at older tracks and one was found, or when
    /// the page had no raw tracks at all; otherwise the extracted next-page value is turned into a
    /// URL.
    /// </summary>
    protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, bool olderTrackFound, int noOfRawTracksFound, int maxPagesToFetch)
    {
      if (Configuration.StopWhenOlderTrackFound & olderTrackFound)
      {
        return (null);
      }
      if (noOfRawTracksFound <= 0)
      {
        return (null);
      }
      if (noOfRawTracksFound > 0 && !String.IsNullOrEmpty(nextPageUrl))
      {
        return (BuildNextPageURL(sourceUrl, nextPageUrl, maxPagesToFetch));
      }
      return (null);
    }

    /// <summary>
    /// nextPageUrl is either a real URL, which gets the configured fetch query parameters, or an
    /// instruction. "currentpage:parameter=NAME" takes the name after the last "=".
    /// "currentpage:pattern=PATTERN" takes everything after the first "=", so the pattern itself
    /// may contain "=".
    /// </summary>
    protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, int maxPagesToFetch)
    {
      if (nextPageUrl.StartsWith("currentpage:parameter="))
      {
        var parameterName = nextPageUrl.Substring(nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1));
        return BuildNextPageURLUsingParameter(sourceUrl, parameterName, maxPagesToFetch);
      }
      if (nextPageUrl.StartsWith("currentpage:pattern="))
      {
        var pattern = nextPageUrl.Substring(nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1));
        return BuildNextPageURLUsingPattern(sourceUrl, pattern, maxPagesToFetch);
      }

      var url = StringHelper.AddQueryParametersToUrl(nextPageUrl, Configuration.FetchUrlQueryParameters);

      LogWriter.Debug("Extracted NextPageURL [" + url + "]");
      return url;
    }

    /// <summary>
    /// Increments a query parameter of the current URL. With page=3 and maxPage 5 it returns
    /// page=4, and with page=5 it still returns page=6; once the current page is above 5, it
    /// returns null. A maxPage of 0 means no limit.
    /// </summary>
    protected string BuildNextPageURLUsingParameter(string url, string parameterName, int maxPage)
    {
      string nextPageUrl = null;
      URLStructure struc = Utils.GetStructureFromURL(url);
      var pageNumber = struc.GetCurrentPaginationPage(parameterName);
      if (maxPage == 0 || pageNumber <= maxPage)
      {
        struc.UpdateParameter(parameterName,(pageNumber + 1).ToString(CultureInfo.InvariantCulture));
        nextPageUrl = struc.GetUrl();
        LogWriter.Debug("Built NextPageURL [" + nextPageUrl + "]");
      }
      return (nextPageUrl);
    }

    /// <summary>
    /// Finds the page number in the URL with a pattern and writes back the next one;
    /// "/page/__PAGENUMBER__" turns a URL containing "/page/2" into one containing "/page/3". The
    /// same maxPage rule as the parameter form applies.
    /// </summary>
    protected string BuildNextPageURLUsingPattern(string url, string pattern, int maxPage)
    {
      string nextPageUrl = null;
      // The unmodified pattern is used below as the replacement text, with the new number put in
      // its token.
      string styledPattern = pattern.Replace("__PAGENUMBER__", @"(\d+)");

      var pageNumber = -1;

      Regex patternRegex = new Regex(styledPattern, RegexOptions.IgnoreCase);
      Match match = patternRegex.Match(url);
      if (match.Groups.Count > 0)
      {
        // The page number is read from the first capture of the last group, which is the page
        // number token's group unless the pattern adds groups of its own.
        CaptureCollection captureCollection = match.Groups[match.Groups.Count - 1].Captures;
        if (captureCollection.Count > 0)
        {
          pageNumber = int.Parse(captureCollection[0].ToString());
        }
      }
      if (maxPage == 0 || pageNumber <= maxPage)
      {
        pageNumber++;
        nextPageUrl = patternRegex.Replace(url, pattern.Replace("__PAGENUMBER__", pageNumber.ToString(CultureInfo.InvariantCulture)));
        LogWriter.Debug("Built NextPageURL [" + nextPageUrl + "]");
      }
      return (nextPageUrl);
    }

    /// <summary>
    /// Only the first price entry is checked; an empty list is never enough.
    /// </summary>
    protected bool IsEnoughTrackData(string title, string artist, List<PriceData> priceData, string previewURL, string moreInfoURL)
    {
      if (priceData.Count > 0)
      {
        return (IsEnoughTrackData(title, artist, priceData[0], previewURL, moreInfoURL));
      }
      return (false);
    }

    /// <summary>
    /// Null once the cursor has passed the last endpoint.
    /// </summary>
    public string GetCurrentChunkFetchURL()
    {
      if (ChunkCursor < DatasourceEndpoints.Length)
      {
        return (DatasourceEndpoints[ChunkCursor]);
      }
      return (null);
    }

    /// <summary>
    /// When RecheckPricesFields is set, fields it does not mention are left out of the search: with
    /// "title" alone, the artist is dropped. The test is a substring check on that text.
    /// </summary>
    public string BuildTrackSearchURL(DLL_Track oTrackToFind, int page, bool useVoteUrl)
    {
      string artist = oTrackToFind.Artist;
      string title = oTrackToFind.Title;

      if (Configuration != null && !String.IsNullOrEmpty(Configuration.RecheckPricesFields))
      {
        if (!Configuration.RecheckPricesFields.Contains("artist"))
        {
          artist = null;
        }
        if (!Configuration.RecheckPricesFields.Contains("title"))
        {
          title = null;
        }
      }

      var criteria = new SearchCriteria(artist, title);
      return BuildTrackSearchURL(criteria, page, useVoteUrl);
    }

    /// <summary>
    /// Fetches one page of the current endpoint and moves the cursor. If the page has a next page
    /// and raw tracks, that page is stored in GenreMoreURL for the next call; otherwise the cursor
    /// moves to the next endpoint. Failures are logged per stage, and the result is then an empty
    /// list.
    /// </summary>
    public List<DLL_Track> GetTrackDataChunk(DateTime dtFromDate, DateTime dtToDate)
    {
      LogWriter.Debug("GetTrackDataChunk()");

      // ChunkCursor must be below DatasourceEndpoints.Length (ChunksToFetch checks this), because
      // this lookup sits outside any try block.
      string datasourceUrl = ParseTokensIntoURL(DatasourceEndpoints[ChunkCursor]);

      try
      {
        // A pending next page replaces the endpoint and is cleared at once; it is set again below
        // only if that page also has a next page.
        if (!String.IsNullOrEmpty(GenreMoreURL))
        {
          datasourceUrl = GenreMoreURL;
          GenreMoreURL = "";
        }

        // Both dates use the datasource's own format, for example "yyyy-MM-dd"; with no format,
        // the tokens stay in the URL.
        if (!DateFormat.Equals(""))
        {
          datasourceUrl = datasourceUrl.Replace("__FromDate__", dtFromDate.ToString(DateFormat));
          datasourceUrl = datasourceUrl.Replace("__ToDate__", dtToDate.ToString(DateFormat));
        }
        TrackReleaseDateStartThreshold = dtFromDate;

        // Fixed cookies are URL-encoded and added for path "/" on the host of the configured base
        // domain, so every fetch through the shared fetcher sends them. Each failed add is logged
        // separately.
        if (Configuration != null && Configuration.FixedCookies != null && Configuration.FixedCookies.Count > 0)
        {
          CookieContainer container = ContentFetcher.GetCookieContainer();
          foreach (var fixedCookie in Configuration.FixedCookies)
          {
            var name = fixedCookie.Key;
            var value = HttpUtility.UrlEncode(fixedCookie.Value);
            // An invalid base domain throws here and ends this whole block, so PreSessionActions
            // is skipped for this call.
            var domain = new Uri(Configuration.BaseDatasourceDomain).Host;
            try
            {
              container.Add(new Cookie(name, value, "/", domain));
            }
            catch (Exception exception)
            {
              LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, String.Format("Failed adding fixed cookie Name[{0}] Value[{1}] Path[{2}] Domain[{3}]", name, value, "/", domain),false));
            }
          }
        }

        PreSessionActions();

      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + GetName() + "] URL[" + datasourceUrl + "] Failed in block1: " + ErrorHandler.ExtractExceptionInfo(exception, false));
      }

      bool allowedToContinue;

      // The session currency is only set while the cursor is at the first endpoint. If that fails,
      // the cursor jumps to the end so that ChunksToFetch reports nothing left.
      if (CurrencyNeedsSettingOnSession && ChunkCursor < 1)
      {
        try
        {
          SetCurrencyOnSession();
          allowedToContinue = true;
        }
        catch (Exception)
        {
          allowedToContinue = false;
        }
      }
      else
      {
        allowedToContinue = true;
      }

      TrackFetchResult tfr = null;
      if (allowedToContinue)
      {
        try
        {
          // If the fetch throws, tfr stays null and the stage below moves the cursor to the next
          // endpoint.
          tfr = GetTracksFromURL(datasourceUrl, false, false);
          LogWriter.Info("Tracks Found [" + tfr.NoOfTracksFound() + "]");
        }
        catch (Exception exception)
        {
          LogWriter.Error("[" + GetName() + "] URL[" + datasourceUrl + "] Failed in block2: " + ErrorHandler.ExtractExceptionInfo(exception, false));
        }

        try
        {
          if (tfr != null && tfr.IsAnotherPageToFetch() && tfr.GetNoOfRawTracksFound() == 0)
          {
            LogWriter.Error("[" + GetName() + "] Another page to fetch yet there were no tracks found on this page, next page is [" + tfr.GetNextPageUrl() + "]");
          }
          // Staying on the same endpoint needs both a next page and raw tracks on this page, and
          // the next page is completed with BaseDatasourceDomain.
          if (tfr != null && tfr.IsAnotherPageToFetch() && tfr.GetNoOfRawTracksFound() > 0)
          {
            GenreMoreURL = EnsureURLIsComplete(tfr.GetNextPageUrl());
          }
          else
          {
            GenreMoreURL = "";
            ChunkCursor++;
          }
        }
        catch (Exception exception)
        {
          LogWriter.Error("[" + GetName() + "] URL[" + datasourceUrl + "] Failed in block3: " + ErrorHandler.ExtractExceptionInfo(exception, false));
        }
      }
      else
      {
        // No fetch took place; the cursor is moved past every endpoint.
        GenreMoreURL = "";
        ChunkCursor = GetTotalDataChunks();
      }

      // Callers get an empty list, not null, when the fetch failed.
      if (tfr == null)
      {
        return new List<DLL_Track>();
      }
      return tfr.GetTracksFound();
    }

    /// <summary>
    /// Computes a comparable price in targetCurrency: lossless weighting when needed, then tax,
    /// then conversion. A null price or an unavailable lossless version gives 999999. For example,
    /// 1.00 GBP, lossless with "added" weighting 1.0 and 20% tax, gives 2.40 GBP.
    /// </summary>
    public double BuildAccuratePrice(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
    {
      LogWriter.Debug("BuildAccuratePrice() : Lossless[" + lossless + "]");
      if (trackPrice == null)
      {
        return (999999.0);
      }

      double basePrice = trackPrice.Price;
      LogWriter.Debug("BasePrice[" + basePrice + "]");

      // Weighting is only added when the price carries no format. Prices with a format, such as
      // those CreateFormats builds, already hold their lossless amount and are used as they are.
      if (lossless && String.IsNullOrEmpty(trackPrice.Format))
      {
        if (LosslessChargeType != LosslessChargeType.not_available)
        {
          basePrice = AddLosslessWeighting(basePrice, trackPrice.Currency);
        }
        else
        {
          return 999999;
        }
      }

      // Tax is decided by the price's own currency before conversion, so GetTaxRate's currency
      // list refers to source currencies.
      double accuratePrice = AddTax(basePrice, trackPrice.Currency);

      if (!trackPrice.Currency.Equals(targetCurrency))
      {
        accuratePrice = CurrencyManager.ConvertPriceToCurrency(accuratePrice, trackPrice.Currency, targetCurrency);
      }

      return accuratePrice;
    }

    /// <summary>
    /// Produces "Source,&lt;symbol&gt;&lt;amount&gt;" with two decimals, or "Source, Free" when the
    /// computed price is zero or below.
    /// </summary>
    public string BuildAccuratePriceString(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
    {
      var accuratePrice = BuildAccuratePrice(trackPrice, lossless, targetCurrency);
      return (trackPrice.Source + "," + ((accuratePrice > 0) ? CurrencyManager.GetCurrencySymbol(targetCurrency) + accuratePrice.ToString("F2") : " Free"));
    }


    /// <summary>
    /// Returns null for any definition type other than these three.
    /// </summary>
    public string GetCurrencyCode()
    {
      switch (CurrencyDefinitionType)
      {
        case CurrencyDefinitionTypes.fixedCurrencyCode:
          return FixedCurrencyCode;
        case CurrencyDefinitionTypes.userDefinedCurrencyCode:
          return UserDefinedCurrencyCode;
        case CurrencyDefinitionTypes.useGeoLocationToDetect:
          return CurrencyCodeFromGeoLocation(GeoLocationCountryCode);
      }
      return null;
    }

    public void SetGeoLocation(string geoLocationCountryCode)
    {
      GeoLocationCountryCode = geoLocationCountryCode;
    }

    /// <summary>
    /// TaxRate is a percentage: a price of 1.00 with a rate of 20 becomes 1.20. A rate of zero or
    /// below leaves the price unchanged.
    /// </summary>
    public double AddTax(double price, string currencyCode)
    {
      double taxBeingAdded = GetTaxRate(currencyCode);

      if (taxBeingAdded > 0)
      {
        double taxToAdd = (price) * (taxBeingAdded/100);
        LogWriter.Debug("TaxToAdd[" + taxToAdd + "]");

        double accuratePrice = price + (taxToAdd);
        LogWriter.Debug("AccuratePrice[" + accuratePrice + "]");

        return (accuratePrice);
      }
      return (price);
    }

    /// <summary>
    /// "added" adds the weighting (1.29 plus 1.0 gives 2.29), "fixed" replaces the price with the
    /// weighting, "not_available" gives 999999, and "not_manually_charged" leaves the price as it
    /// is.
    /// </summary>
    public double AddLosslessWeighting(double price, string currencyCode)
    {
      if (!LosslessChargeType.Equals(LosslessChargeType.not_manually_charged))
      {
        double weighting = GetLosslessWeighting(currencyCode, price);
        if (LosslessChargeType.Equals(LosslessChargeType.added))
        {
          price = price + weighting;
        }
        if (LosslessChargeType.Equals(LosslessChargeType.@fixed))
        {
          price = weighting;
        }
        if (LosslessChargeType.Equals(LosslessChargeType.not_available))
        {
          price = 999999;
        }
        LogWriter.Debug("WithLosslessWeighting[" + price + "]");
      }
      return (price);
    }

    /// <summary>
    /// Returns the key of the first genre whose value appears anywhere in the text, ignoring case,
    /// so a value "house" also matches "Tech House". With several matches, the dictionary's
    /// enumeration order decides; with none, the result is null.
    /// </summary>
    internal virtual string GetGenreNameFromValueContainedInString(string stringToInspect)
    {
      Dictionary<string, string> allGenres = GetAllGenres();
      foreach (KeyValuePair<string, string> genre in allGenres)
      {
        if ((stringToInspect.ToLower().IndexOf(genre.Value.ToLower(), StringComparison.Ordinal) > -1))
        {
          return genre.Key;
        }
      }
      return null;
    }

    /// <summary>
    /// Listing URLs take "wav" when the preferred format is lossless and "mp3_192" otherwise.
    /// </summary>
    public virtual string ParseTokensIntoURL(string url)
    {
      var format = "mp3_192";
      if (PreferredFormatIsLossless)
      {
        format = "wav";
      }
      return url.Replace("__FORMAT__", format);
    }

    public abstract TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch);

    /// <summary>
    /// Fetches a URL by GET or, when configured, POST, and hands the text to the subclass parser. A
    /// ContentFetchException is rethrown, so each caller decides what to do: search for price
    /// rechecks rethrows, general search and GetTrackDataChunk log and go on.
    /// </summary>
    public virtual TrackFetchResult GetTracksFromURL(string sourceUrl, bool ignoreGenre, bool isSearch)
    {
      LogWriter.Info("Getting [" + Name + "] track data from [" + sourceUrl + "]");
      string sResponseData;
      TrackFetchResult trackFetchResult;
      try
      {
        if (Configuration != null && Configuration.FetchIsPost)
        {
          sResponseData = ContentFetcher.PostContentAsParameters(sourceUrl);
        }
        else
        {
          sResponseData = ContentFetcher.GetContent(sourceUrl);
        }
      }
      catch (ContentFetchException contentFetchException)
      {
        LogWriter.Error("[" + GetName() + "] URL[" + sourceUrl + "] " + ErrorHandler.ExtractExceptionInfo(contentFetchException, false));
        throw;
      }
      catch (Exception exception)
      {
        LogWriter.Error("[" + GetName() + "] URL[" + sourceUrl + "] " + ErrorHandler.ExtractExceptionInfo(exception, false));
        ErrorsEncountered = true;
        // Other fetch failures still reach the parser, with this placeholder text as the response.
        sResponseData = "<error />";
      }
      // A connect error reported by the fetcher marks the run as failed even when no exception
      // reached this method.
      if (ContentFetcher.ConnectErrorRaised)
      {
        ErrorsEncountered = true;
      }
      LogWriter.Debug("About to extract track data from response");
      trackFetchResult = ExtractTrackDataFromResponse(sourceUrl, sResponseData, ignoreGenre, isSearch);
      LogWriter.Debug(String.Format("Extracted TrackCount[{0}] RawTrackCount[{1}]", trackFetchResult.NoOfTracksFound(), trackFetchResult.GetNoOfRawTracksFound()));
      return trackFetchResult;
    }

    public virtual string BuildFindItOnURL(DLL_Track trackToFind)
    {
      return BuildTrackSearchURL(trackToFind, 1, false);
    }

    public virtual string BuildSeeItOnURL(string url)
    {
      return AddAffiliateTag(url);
    }

    /// <summary>
    /// Fills the search template. __TITLE__ always gets the URL-encoded title without its
    /// original-mix suffix, or nothing when there is no title. __ARTIST__ and __LABEL__ are
    /// replaced only when present, otherwise they stay in the URL. Without a BaseSearchURL the
    /// result is "".
    /// </summary>
    public virtual string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
    {
      var title = "";
      if (!string.IsNullOrEmpty(searchCriteria.Title))
      {
        title = searchCriteria.Title;
        title = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title).Trim();
      }

      if (!String.IsNullOrEmpty(BaseSearchURL))
      {
        var searchUrl = BaseSearchURL;
        // The vote URL replaces the search template only when one is configured and the caller
        // asked for it.
        if ((Configuration != null && !string.IsNullOrEmpty(Configuration.BaseVoteURL)) & useVoteUrl)
        {
          searchUrl = Configuration.BaseVoteURL;
        }

        searchUrl = searchUrl.Replace("__TITLE__", StringHelper.URLEncode(title)).Trim();

        if (!string.IsNullOrEmpty(searchCriteria.Artist))
        {
          searchUrl = searchUrl.Replace("__ARTIST__", StringHelper.URLEncode(searchCriteria.Artist)).Trim();
        }

        if (!string.IsNullOrEmpty(searchCriteria.Label))
        {
          searchUrl = searchUrl.Replace("__LABEL__", StringHelper.URLEncode(searchCriteria.Label)).Trim();
        }

        // The loose term joins title, artist and label with single spaces and skips empty parts,
        // so title "Strings" and artist "Ann" give "Strings Ann" before encoding.
        var loose = "";

        if (!String.IsNullOrEmpty(title))
        {
          loose += title;
        }
        if (!String.IsNullOrEmpty(searchCriteria.Artist))
        {
          if (loose.Length > 0)
          {
            loose += " ";
          }
          loose += searchCriteria.Artist;
        }
        if (!String.IsNullOrEmpty(searchCriteria.Label))
        {
          if (loose.Length > 0)
          {
            loose += " ";
          }
          loose += searchCriteria.Label;
        }
        searchUrl = searchUrl.Replace("__LOOSETERM__", StringHelper.URLEncode(loose)).Trim();

        return AddAffiliateTag(searchUrl);
      }
      return "";
    }

    public virtual string DownloadTrackCoverArt(DLL_Track track, string targetPath)
    {
      return (ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath));
    }

    /// <summary>
    /// With a non-empty currency list in the configuration, only listed currencies are taxed: with
    /// GBP and EUR listed, a USD price gets 0. Without a list, every currency gets TaxRate.
    /// </summary>
    public virtual double GetTaxRate(string currencyCode)
    {
      if (Configuration != null && (Configuration.CurrencyCodesForTaxRate != null && Configuration.CurrencyCodesForTaxRate.Count > 0))
      {
        if (!Configuration.CurrencyCodesForTaxRate.Contains(currencyCode))
        {
          return 0;
        }
        return TaxRate;
      }
      return TaxRate;
    }

    /// <summary>
    /// The base version ignores both arguments and returns the configured weighting; subclasses can
    /// override it to vary by currency or price.
    /// </summary>
    public virtual double GetLosslessWeighting(string currencyCode, double basePrice)
    {
      return (LosslessWeighting);
    }

    /// <summary>
    /// Base behaviour resolves nothing and reports success.
    /// </summary>
    public virtual bool ResolveExtendedTrackData(DLL_Track oTrackToResolve)
    {
      return true;
    }

    public virtual void SetCurrencyOnSession()
    {
      // Some datasources need the currency to be set using a separate call before hitting the actual URLs..
    }

    /// <summary>
    /// Hook run before the first request of each chunk and each search; the base version does
    /// nothing.
    /// </summary>
    public virtual void PreSessionActions()
    {

    }

    public virtual string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
    {
      return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
    }

    /// <summary>
    /// Zero when the datasource cannot fetch latest tracks, which makes ChunksToFetch false from
    /// the start.
    /// </summary>
    public virtual int GetTotalDataChunks()
    {
      if (!CanGetLatest)
      {
        return 0;
      }
      return (DatasourceEndpoints.Length);
    }

    public virtual bool ChunksToFetch()
    {
      LogWriter.Debug("ChunkCursor[" + ChunkCursor + "] TotalChunks[" + GetTotalDataChunks() + "]");
      if (ChunkCursor < GetTotalDataChunks() && GetUnsupressedGenres().Count > 0)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Searches page by page and returns the first track that matches the wanted one, or null when
    /// none matches within MaxSearchPagesToFetch pages or a stop is pending. Session setup runs
    /// before the first request, and a ContentFetchException ends the search by rethrowing.
    /// </summary>
    public virtual DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind, bool useVoteUrl)
    {
      var fetchRequired = true;
      var pagesFetched = 0;
      var searchUrl = BuildTrackSearchURL(trackToFind, 1, useVoteUrl);

      PreSessionActions();
      if (CurrencyNeedsSettingOnSession)
      {
        SetCurrencyOnSession();
      }

      LogWriter.Debug(String.Format("Searching trackdata for Title[{0}] Artist[{1}] from [{2}]..", trackToFind.Title, trackToFind.Artist, searchUrl));
      // Paging ends when a result reports no further page; the next search URL comes from each
      // result.
      while (fetchRequired && !BackgroundJobManager.StopIsPending() && pagesFetched < MaxSearchPagesToFetch)
      {
        TrackFetchResult trackFetchResult;
        try
        {
          trackFetchResult = GetTracksFromURL(searchUrl, IgnoreGenreWhenSearching, true);
        }
        catch (ContentFetchException contentFetchException)
        {
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(contentFetchException, GetName() + " Failed extracting tracks from URL during Search", false));
          throw;
        }
       
        if (trackFetchResult != null)
        {
          // A null result leaves the flag and URL as they were, so the same page would be
          // requested again on the next pass.
          fetchRequired = trackFetchResult.IsAnotherPageToFetch();
          searchUrl = trackFetchResult.GetNextPageUrl();
        }
        pagesFetched++;
        if (trackFetchResult != null)
        {
          LogWriter.Debug("Page " + pagesFetched + " - " + trackFetchResult.GetTracksFound().Count + " tracks found on page");
          foreach (DLL_Track track in trackFetchResult.GetTracksFound())
          {
            if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(track, trackToFind, true))
            {
              LogWriter.Info("Track matched Title[" + track.Title + "] Artist[" + track.Artist + "] PriceData[" + track.Prices[0].Currency + "][" + track.Prices[0].Price + "]");
              return (track);
            }
          }
        }
        LogWriter.Info("No tracks matched this page");
      }

      LogWriter.Info("No tracks matched at all");
      return (null);
    }

    /// <summary>
    /// Collects every track that loosely matches the criteria across up to MaxSearchPagesToFetch
    /// pages. Fetch errors do not end the search.
    /// </summary>
    public virtual List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
    {
      var tracksFound = new List<DLL_Track>();
      var fetchRequired = true;
      var pagesFetched = 0;
      var searchUrl = BuildTrackSearchURL(searchCriteria, 1, false);

      PreSessionActions();

      if (CurrencyNeedsSettingOnSession)
      {
        SetCurrencyOnSession();
      }

      LogWriter.Debug("Searching trackdata from [" + searchUrl + "]..");
      while (fetchRequired && !BackgroundJobManager.StopIsPending() && pagesFetched < MaxSearchPagesToFetch)
      {
        TrackFetchResult trackFetchResult = null;
        try
        {
          trackFetchResult = GetTracksFromURL(searchUrl, IgnoreGenreWhenSearching, true);
        }
        catch (ContentFetchException contentFetchException)
        {
          // After a failed fetch, the result stays null, so the page count still goes up and the
          // same URL is tried again on the next pass.
          LogWriter.Error(ErrorHandler.ExtractExceptionInfo(contentFetchException, GetName() + " Failed extracting tracks from URL during Search", false));
        }
        
        if (trackFetchResult != null)
        {
          fetchRequired = trackFetchResult.IsAnotherPageToFetch();
          searchUrl = trackFetchResult.GetNextPageUrl();
        }
        pagesFetched++;
        if (trackFetchResult != null)
        {
          LogWriter.Debug("Page " + pagesFetched + " - " + trackFetchResult.GetTracksFound().Count + " tracks found on page");
          foreach (DLL_Track track in trackFetchResult.GetTracksFound())
          {
            // Each page's tracks are checked on their own, so a track listed on two pages is added
            // twice.
            if (searchCriteria.LooseMatches(track))
            {
              tracksFound.Add(track);
            }
          }
        }
      }
      LogWriter.Info("[" + tracksFound.Count  + "] tracks matched");
      return (tracksFound);
    }

    /// <summary>
    /// Parses a price text and finds its currency: a symbol in the text is mapped to a code, so
    /// "€1.49" gives EUR; when there is no symbol or it maps to nothing, the datasource's own
    /// currency code is used.
    /// </summary>
    public virtual PriceData ConvertRawPriceToCurrency(string rawPrice)
    {
      LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");
      
      PriceData priceData = StringHelper.ParsePriceDataFromString(rawPrice);

      if (!String.IsNullOrEmpty(priceData.CurrencyIndicator))
      {
        priceData.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(priceData.CurrencyIndicator);
      }

      if (string.IsNullOrEmpty(priceData.CurrencyCode))
      {
        priceData.CurrencyCode = GetCurrencyCode();
      }

      LogWriter.Debug("Extracted Price[" + priceData.Price + "] CurrencyIndicator[" + priceData.CurrencyIndicator + "] CurrencyCode[" + priceData.CurrencyCode + "]");
      return priceData;
    }

    /// <summary>
    /// Expands one raw price into one entry per configured format, each with the format key from
    /// the configuration and the same catalog number. Without configured formats, it makes a lossy
    /// and a lossless entry. With price 1.29 and "added" weighting 1.0, those are 1.29 and 2.29.
    /// </summary>
    public virtual List<PriceData> CreateFormats(PriceData rawPriceData, string catNumber)
    {
      var priceDataWithFormatAndConversion = new List<PriceData>();

      if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0)
      {
        foreach (ValidMusicFormat validFormat in Configuration.AvailableFormats)
        {
          // any, mp3 and m4a all use the lossy key, so listing two of them gives two entries with
          // the same key.
          if (validFormat.Equals(ValidMusicFormat.any) || validFormat.Equals(ValidMusicFormat.mp3) || validFormat.Equals(ValidMusicFormat.m4a))
          {
            PriceData formatPriceData = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);
            priceDataWithFormatAndConversion.Add(formatPriceData);
          }
          // Lossless and lossless-stem entries hold the weighted price, which BuildAccuratePrice
          // later uses without weighting it again because they carry a format.
          if (validFormat.Equals(ValidMusicFormat.wav))
          {
            var losslessPrice = AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode);
            PriceData formatPriceData = new PriceData(losslessPrice, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);
            priceDataWithFormatAndConversion.Add(formatPriceData);
          }
          if (validFormat.Equals(ValidMusicFormat.stems_mp3))
          {
            PriceData formatPriceData = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyStemFormatKey, catNumber);
            priceDataWithFormatAndConversion.Add(formatPriceData);
          }
          if (validFormat.Equals(ValidMusicFormat.stems_wav))
          {
            var losslessPrice = AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode);
            PriceData formatPriceData = new PriceData(losslessPrice, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessStemFormatKey, catNumber);
            priceDataWithFormatAndConversion.Add(formatPriceData);
          }
        }
      }
      else
      {
        // Revert to default.. mp3 and lossless
        PriceData lossyPriceData = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);
        priceDataWithFormatAndConversion.Add(lossyPriceData);
        var losslessPrice = AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode);
        PriceData losslessPriceData = new PriceData(losslessPrice, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);
        priceDataWithFormatAndConversion.Add(losslessPriceData);
      }
      return (priceDataWithFormatAndConversion);
    }

    #endregion Public Methods

  }
}
