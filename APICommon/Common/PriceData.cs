/*
 * Carries a price read from a page with its currency symbol and code and an optional format and
 * catalogue number. DLL_Track.AddPrice(source, PriceData) copies it into a DLL_TrackPrice without
 * the CurrencyIndicator.
 */
using System;

namespace APICommon.Common
{
    /// <summary>
    /// A price read from a store page, before it is attached to a track.
    /// </summary>
    [Serializable]
    public class PriceData
    {
        public double Price { get; set; }
        public string CurrencyIndicator { get; set; }
        public string CurrencyCode { get; set; }
        public string Format { get; set; }
        public string CatNumber { get; set; }

        public PriceData()
        {
            // Price starts at -1 rather than 0, and AddPrice copies that value unchanged.
            Price = -1;
        }

        /// <summary>
        /// Copies each field of source, which must not be null. The strings are shared, not
        /// duplicated.
        /// </summary>
        public PriceData(PriceData source)
            : this(source.Price, source.CurrencyIndicator, source.CurrencyCode, source.Format, source.CatNumber)
        {
        }

        public PriceData(double price, string currencyIndicator, string currencyCode)
            : this(price, currencyIndicator, currencyCode, null, null)
        {
        }

        public PriceData(double price, string currencyIndicator, string currencyCode, string format, string catNumber)
        {
            Price = price;
            CurrencyIndicator = currencyIndicator;
            CurrencyCode = currencyCode;
            Format = format;
            CatNumber = catNumber;
        }
    }
}
