using System.Collections.Generic;
using APICommon.Common;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Everything that describes one store: where its listings are, how its pages are read, how its
    /// prices and cart work. Stored as the XML that XmlSerializer writes for this class, in
    /// ApplicationSettings rows named TDSConfig_&lt;Name&gt;.
    /// </summary>
    public class TrackDatasourceConfig
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Genre key to the genre's value in the store's URLs. Never null: the datasource takes
        /// it as its genre list as it is.
        /// </summary>
        public SerializableDictionary<string, string> AvailableGenres { get; set; }

        /// <summary>
        /// Never null: the datasource constructors AddRange it.
        /// </summary>
        public List<string> BaseDatasourceURLs { get; set; }
        public string BaseSearchURL { get; set; }
        public string BaseVoteURL { get; set; }
        public string BaseDatasourceDomain { get; set; }

        /// <summary>
        /// Never null: the chart fetch loops over it unchecked.
        /// </summary>
        public List<string> BaseChartURLs { get; set; }
        public bool IgnoreGenreWhenSearching { get; set; }
        public bool RelaxPreviewMediaRestrictions { get; set; }
        public string DateFormat { get; set; }

        /// <summary>
        /// Percent, e.g. 20.0 adds a fifth to the price.
        /// </summary>
        public double TaxRate { get; set; }
        public double LosslessWeighting { get; set; }
        public LosslessChargeType LosslessChargeType { get; set; }
        public bool CurrencyNeedsSettingOnSession { get; set; }
        public CurrencyDefinitionTypes CurrencyDefinitionType { get; set; }

        /// <summary>
        /// The currencies the tax rate applies to; empty means all.
        /// </summary>
        public List<string> CurrencyCodesForTaxRate { get; set; }
        public string FixedCurrencyCode { get; set; }

        public bool CartRequiresLogin { get; set; }
        public string CartLoggedInString { get; set; }
        public bool CartIsMultiItemCapable { get; set; }
        public string CartLoginURL { get; set; }
        public string ViewCartURL { get; set; }
        public string AddToCartURL { get; set; }
        public bool AddToCartIsPost { get; set; }
        public string CartPostContentType { get; set; }
        public List<string> AddToCartCustomHeaders { get; set; }
        public bool AddToCartInBrowser { get; set; }
        public string AddToCartClientAccepts { get; set; }
        public string AddToCartReferer { get; set; }
        public bool AddToCartSuppressAffiliateTag { get; set; }
        public bool SupressStampingViewCartURL { get; set; }

        public TrackDataHtmlScrapeConfig HtmlScrapeConfig { get; set; }

        public string AffiliateId { get; set; }
        public string AffiliateTag { get; set; }
        public bool UseAffiliateTag { get; set; }
        public bool UseDifferentURLsPerGenre { get; set; }

        public bool CanSearch { get; set; }
        public bool CanRecheckPrices { get; set; }
        public bool CanGetLatest { get; set; }
        public bool CanGetCharts { get; set; }
        public bool CanUseShoppingCart { get; set; }
        public bool FindFriendly { get; set; }
        public int MaxSearchPagesToFetch { get; set; }
        public int MaxPagesToFetchOnCharts { get; set; }
        public bool ChartsArePaginated { get; set; }
        public string ChartTitle { get; set; }

        public string UserAgent { get; set; }
        public bool FollowRequiredForExtraData { get; set; }
        public bool GetGenreFromCurrent { get; set; }

        /// <summary>
        /// The formats the store sells; empty means the lossy and the lossless format key.
        /// </summary>
        public List<ValidMusicFormat> AvailableFormats { get; set; }
        public string LossyFormatKey { get; set; }
        public string LosslessFormatKey { get; set; }
        public string LossyStemFormatKey { get; set; }
        public string LosslessStemFormatKey { get; set; }

        public bool FetchIsPost { get; set; }
        public string FetchUrlQueryParameters { get; set; }
        public List<FixedCookie> FixedCookies { get; set; }
        public string RecheckPricesFields { get; set; }
        public bool StopWhenOlderTrackFound { get; set; }
        public bool StopWhenReleaseDateInFuture { get; set; }
        public string FallbackGenre { get; set; }
        public bool TimeSensitivePreviews { get; set; }
        public bool ValidateGenres { get; set; }

        public TrackDatasourceConfig()
        {
            AvailableGenres = new SerializableDictionary<string, string>();
            BaseDatasourceURLs = new List<string>();
            BaseChartURLs = new List<string>();
        }
    }
}
