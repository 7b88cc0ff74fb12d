using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Countries, currencies and the exchange rates that convert store prices into the user's
    /// currency. The rates are fetched by ExchangeRateFetcher for a base currency and kept for
    /// the session.
    /// </summary>
    public static class CurrencyManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Symbols shared by several currencies resolve to the currency most stores mean by them.
        private static readonly Dictionary<string, string> PreferredSymbolCodes = new Dictionary<string, string>
        {
            {"£", "GBP"}, {"€", "EUR"}, {"$", "USD"}, {"¥", "JPY"}, {"US$", "USD"}, {"A$", "AUD"}, {"C$", "CAD"}
        };

        private static readonly Dictionary<string, string[]> ContinentCountries = new Dictionary<string, string[]>
        {
            {"EU", "AD AL AT AX BA BE BG BY CH CY CZ DE DK EE ES FI FO FR GB GG GI GR HR HU IE IM IS IT JE LI LT LU LV MC MD ME MK MT NL NO PL PT RO RS RU SE SI SJ SK SM UA VA XK".Split(' ')},
            {"NA", "AG AI AW BB BL BM BQ BS BZ CA CR CU CW DM DO GD GL GP GT HN HT JM KN KY LC MF MQ MS MX NI PA PM PR SV SX TC TT US VC VG VI".Split(' ')},
            {"SA", "AR BO BR CL CO EC FK GF GY PE PY SR UY VE".Split(' ')},
            {"OC", "AS AU CK FJ FM GU KI MH MP NC NF NR NU NZ PF PG PN PW SB TK TO TV UM VU WF WS".Split(' ')},
            {"AF", "AO BF BI BJ BW CD CF CG CI CM CV DJ DZ EG EH ER ET GA GH GM GN GQ GW KE KM LR LS LY MA MG ML MR MU MW MZ NA NE NG RE RW SC SD SH SL SN SO SS ST SZ TD TG TN TZ UG YT ZA ZM ZW".Split(' ')},
            {"AS", "AE AF AM AZ BD BH BN BT CN GE HK ID IL IN IQ IR JO JP KG KH KP KR KW KZ LA LB LK MM MN MO MV MY NP OM PH PK PS QA SA SG SY TH TJ TL TM TR TW UZ VN YE".Split(' ')}
        };

        private static Dictionary<string, ExchangeRateFetcher> _ratesByBaseCurrency;
        private static Dictionary<string, DateTime> _refreshedByBaseCurrency;
        private static List<RegionInfo> _regions;

        public static void Setup()
        {
            _ratesByBaseCurrency = new Dictionary<string, ExchangeRateFetcher>();
            _refreshedByBaseCurrency = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// The country of the machine's own region setting; null when the machine names none.
        /// </summary>
        public static string ResolveGeoLocation()
        {
            try
            {
                var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                return ResolveCountryCodeToContinentCode(region) != null ? region : null;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed resolving the machine's region", false));
                return null;
            }
        }

        public static string ResolveGeoLocationToCurrency(string geoLocationCountryCode)
        {
            try
            {
                return new RegionInfo(geoLocationCountryCode).ISOCurrencySymbol;
            }
            catch (ArgumentException)
            {
                LogWriter.Warn("No currency known for country [" + geoLocationCountryCode + "]");
                return null;
            }
        }

        /// <summary>
        /// "EU", "NA", "SA", "OC", "AF" or "AS"; null for an unknown country.
        /// </summary>
        public static string ResolveCountryCodeToContinentCode(string countryCode)
        {
            foreach (var continent in ContinentCountries)
            {
                if (Array.IndexOf(continent.Value, (countryCode ?? "").ToUpperInvariant()) > -1)
                {
                    return continent.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// The ISO code for a price's currency marker: a symbol such as "£" or a code such as
        /// "eur"; null when the marker names no currency.
        /// </summary>
        public static string GetCurrencyCodeFromSymbol(string symbol)
        {
            symbol = (symbol ?? "").Trim();
            string code;
            if (PreferredSymbolCodes.TryGetValue(symbol, out code))
            {
                return code;
            }
            foreach (var region in GetRegions())
            {
                if (region.ISOCurrencySymbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) || region.CurrencySymbol.Equals(symbol))
                {
                    return region.ISOCurrencySymbol;
                }
            }
            return null;
        }

        /// <summary>
        /// The symbol shown with a price in this currency; the code itself when no symbol is
        /// known.
        /// </summary>
        public static string GetCurrencySymbol(string currencyCode)
        {
            foreach (var preferred in PreferredSymbolCodes)
            {
                if (preferred.Value.Equals(currencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    return preferred.Key;
                }
            }
            foreach (var region in GetRegions())
            {
                if (region.ISOCurrencySymbol.Equals(currencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    return region.CurrencySymbol;
                }
            }
            return currencyCode;
        }

        /// <summary>
        /// Converts through the rates fetched for either currency. Without a rate the price is
        /// returned unconverted and the gap is logged.
        /// </summary>
        public static double ConvertPriceToCurrency(double price, string fromCurrency, string toCurrency)
        {
            if (string.Equals(fromCurrency, toCurrency, StringComparison.OrdinalIgnoreCase) || fromCurrency == null || toCurrency == null)
            {
                return price;
            }
            ExchangeRateFetcher rates;
            if (_ratesByBaseCurrency.TryGetValue(toCurrency.ToUpperInvariant(), out rates) && rates.ExchangeRateExists(fromCurrency))
            {
                return price / rates.ExchangeRate(fromCurrency);
            }
            if (_ratesByBaseCurrency.TryGetValue(fromCurrency.ToUpperInvariant(), out rates) && rates.ExchangeRateExists(toCurrency))
            {
                return price * rates.ExchangeRate(toCurrency);
            }
            LogWriter.Warn("No exchange rate from [" + fromCurrency + "] to [" + toCurrency + "], price left unconverted");
            return price;
        }

        /// <summary>
        /// When the rates for this base currency were last fetched; DateTime.MinValue when never.
        /// </summary>
        public static DateTime ExchangeRatesLastRefreshed(string currencyCode)
        {
            DateTime refreshed;
            return currencyCode != null && _refreshedByBaseCurrency.TryGetValue(currencyCode.ToUpperInvariant(), out refreshed) ? refreshed : DateTime.MinValue;
        }

        /// <summary>
        /// Fetches the rates for the base currency, unless they were already fetched and no
        /// refresh is forced. A fetch that yields no rates keeps the ones held before.
        /// </summary>
        public static void RefreshExchangeRates(string currencyCode, bool force)
        {
            if (string.IsNullOrEmpty(currencyCode))
            {
                return;
            }
            var baseCurrency = currencyCode.ToUpperInvariant();
            if (!force && _ratesByBaseCurrency.ContainsKey(baseCurrency))
            {
                return;
            }
            var fetcher = new ExchangeRateFetcher(baseCurrency.ToLowerInvariant());
            if (fetcher.ExchangeRatesExist())
            {
                _ratesByBaseCurrency[baseCurrency] = fetcher;
                _refreshedByBaseCurrency[baseCurrency] = DateTime.Now;
                LogWriter.Info("Exchange rates for [" + baseCurrency + "] refreshed, Rates[" + fetcher.ExchangeRateCount() + "]");
            }
        }

        /// <summary>
        /// The regions of the machine's specific cultures, read once.
        /// </summary>
        private static List<RegionInfo> GetRegions()
        {
            if (_regions == null)
            {
                var regions = new List<RegionInfo>();
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    try
                    {
                        regions.Add(new RegionInfo(culture.Name));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                _regions = regions;
            }
            return _regions;
        }
    }
}
