/*
 * Defines the serializable records that hold a track's prices and sources. It also holds two older
 * records: a price without a currency and an entry of the legacy listened-track history. The
 * constructors never set Format or CatNumber, which stay null unless assigned.
 */
using System;

namespace APICommon.Common
{
    [Serializable]
    public class DLL_TrackPrice
    {
        public string Source { get; set; }
        public string Currency { get; set; }
        public double Price { get; set; }
        public string Format { get; set; }
        public string CatNumber { get; set; }

        public DLL_TrackPrice()
        {
        }

        /// <summary>
        /// Currency comes before price in this constructor. CommonHelper and DLL_Track pass them in
        /// this order.
        /// </summary>
        public DLL_TrackPrice(string source, string currency, double price)
        {
            Source = source;
            Currency = currency;
            Price = price;
        }
    }

    [Serializable]
    public class DLL_TrackSource
    {
        public string Source { get; set; }
        public string URL { get; set; }

        public DLL_TrackSource()
        {
        }

        /// <summary>
        /// Source is the store name that DLL_Track.GetSourceForSourceName matches exactly.
        /// </summary>
        public DLL_TrackSource(string source, string url)
        {
            Source = source;
            URL = url;
        }
    }

    /// <summary>
    /// A price as stored before prices carried a currency.
    /// </summary>
    [Serializable]
    public class DLL_LegacyTrackPrice
    {
        public string Source { get; set; }
        public double Price { get; set; }

        public DLL_LegacyTrackPrice()
        {
        }

        /// <summary>
        /// This record has no currency, format or catalogue number, only a source and an amount.
        /// </summary>
        public DLL_LegacyTrackPrice(string source, double price)
        {
            Source = source;
            Price = price;
        }
    }

    /// <summary>
    /// An entry of the legacy track history file.
    /// </summary>
    [Serializable]
    public class DLL_ListenedTrack
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
