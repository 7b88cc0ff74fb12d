/*
 * Downloads one source country's exchange-rate RSS feed and keeps the rates in memory, keyed by
 * three-letter currency code. All fetching and parsing happen in the constructor, so each instance
 * is a snapshot taken when it was built, and the query methods only read the dictionary. If the
 * download or the XML parse throws, the error is logged and the instance simply holds no rates.
 * ExchangeRatesExist and ExchangeRateCount then report false and zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using APICommon.Common;
using log4net;

namespace Core
{
    public class ExchangeRateFetcher
    {
        #region Logging

        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        /// <summary>
        /// The %COUNTRYCODE% token sits in the host part and is replaced by the constructor
        /// argument unchanged, so that code picks which feed is read.
        /// </summary>
        private const string BaseFeedURL = "http://%COUNTRYCODE%.fxexchangerate.com/rss.xml";

        /// <summary>
        /// Maps an upper-cased currency code to its rate. Only codes of exactly three characters
        /// with a parsed rate above zero are stored.
        /// </summary>
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>();

        /// <summary>
        /// Loads all the available exchange rates for the given country
        /// into a memory structure
        /// </summary>
        /// <param name="sourceCountryCode">Country to retrieve exchange rates for</param>
        public ExchangeRateFetcher(string sourceCountryCode)
        {
            var url = BaseFeedURL.Replace("%COUNTRYCODE%", sourceCountryCode);
            LogWriter.Debug("Refreshing rates for [" + sourceCountryCode + "] from [" + url + "]");
            // Stays null when fetching or parsing throws, which skips the whole item loop and
            // leaves the dictionary empty.
            XmlNodeList rateNodeList = null;
            try
            {
                var ratesRaw = NetworkHelper.GetContentFromURL(url);
                var dom = new XmlDocument();
                dom.LoadXml(ratesRaw);
                // Each item element, at any depth, is one currency quote.
                rateNodeList = dom.SelectNodes(".//item");
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                    "Failed extracting exchange rates for Code[" + sourceCountryCode + "] from Url[" + url +
                    "]", false));

            }
            if (rateNodeList != null)
            {
                foreach (XmlNode rateNode in rateNodeList)
                {
                    var currencyCode = "";
                    double exchangeRate = 0;
                    var titleNode = rateNode.SelectSingleNode("title");
                    if (titleNode != null)
                    {
                        var currencyCodeRaw = titleNode.InnerText;
                        if (!String.IsNullOrEmpty(currencyCodeRaw))
                        {
                            // The code is read from the last bracket group of the title: a title
                            // ending in "Canadian Dollar(CAD)" yields "CAD". With no opening
                            // bracket, the whole title minus any closing brackets must itself be
                            // three characters long.
                            var idxOfLeftParenthesis = currencyCodeRaw.LastIndexOf("(", StringComparison.Ordinal);
                            if (idxOfLeftParenthesis > -1)
                            {
                                currencyCodeRaw = currencyCodeRaw.Substring(idxOfLeftParenthesis + 1);
                            }
                            currencyCodeRaw = currencyCodeRaw.Replace(")", "");
                            // Any other length leaves currencyCode empty, and the item is then
                            // dropped by the check before storing.
                            if (currencyCodeRaw.Length == 3)
                            {
                                currencyCode = currencyCodeRaw;
                            }
                        }
                    }

                    var descriptionNode = rateNode.SelectSingleNode("description");
                    if (descriptionNode != null)
                    {
                        //we grab the exchange rate of interest from the description element in the form: 
                        //  1 British Pounds Sterling = 1.65731 Canadian Dollars at 2013-03-09 15:52:34 UTC
                        //source http://uk.fxexchangerate.com/rss.xml
                        var description = descriptionNode.InnerText;
                        if (!String.IsNullOrEmpty(description))
                        {
                            //get the sub-string after the equals
                            var start = description.IndexOf("=", StringComparison.Ordinal);
                            // Trace: "1 X = 1.65731 Y at ..." becomes "1.65731 Y at ..." after the
                            // equals sign and the trim, then "1.65731" after cutting at the first
                            // space.
                            if (start > -1) description = description.Substring(start + 1).Trim();
                            //get the sub-string before the first space in that substring
                            var end = description.IndexOf(" ", StringComparison.Ordinal);
                            if (end > -1) description = description.Substring(0, end);
                            try
                            {
                                // Invariant culture keeps the dot as the decimal separator
                                // whatever the machine locale. Unparsable text falls back to 0,
                                // which the positive-rate check rejects.
                                exchangeRate = Double.Parse(description, CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                exchangeRate = 0;
                            }
                            if (!String.IsNullOrEmpty(currencyCode) && exchangeRate > 0)
                            {
                                // A repeated currency code overwrites the earlier value, so the
                                // last matching item in the feed wins.
                                if (_rates.ContainsKey(currencyCode.ToUpper()))
                                {
                                    _rates[currencyCode.ToUpper()] = exchangeRate;
                                }
                                else
                                {
                                    _rates.Add(currencyCode.ToUpper(), exchangeRate);
                                }
                            }
                        }
                    }
                }
            }
        }

        public bool ExchangeRateExists(string countryCode)
        {
            // Lookup ignores case only through ToUpper, and a null code throws
            // NullReferenceException.
            return _rates.ContainsKey(countryCode.ToUpper());
        }

        /// <summary>
        /// Returns the exchange rate for the country and throws an exception if the country is not found
        /// </summary>
        /// <param name="countryCode"></param>
        /// <returns></returns>
        public double ExchangeRate(string countryCode)
        {
            // Throws KeyNotFoundException for a code that was not loaded; check ExchangeRateExists
            // first when the code may be absent.
            return _rates[countryCode.ToUpper()];
        }

        public bool ExchangeRatesExist()
        {
            // Returns false both when the feed failed and when no item produced a usable code and
            // rate.
            return _rates.Count > 0;
        }

        /// <summary>
        /// Returns whether the currency codes supplied have an associated entry in our exchange 
        /// rates from the source country we have already downloaded.
        /// </summary>
        /// <param name="countryCodes"></param>
        /// <returns></returns>
        public bool AllExchangeRatesExist(List<string> countryCodes)
        {
            // An empty list returns true. The loop stops at the first missing code.
            foreach (var countryCode in countryCodes)
            {
                if (!_rates.ContainsKey(countryCode.ToUpper())) return false;
            }
            return true;
        }

        public int ExchangeRateCount()
        {
            return _rates.Count;
        }
    }
}
