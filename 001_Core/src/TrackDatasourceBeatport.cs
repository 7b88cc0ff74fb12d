/*
 * Builds the Beatport cart link and picks the store currency for a visitor, while
 * TrackDatasourceHtml receives the config unchanged. The cart link carries the chosen tracks as a
 * JSON item list after a question mark. The currency is chosen from the continent of the visitor's
 * country code.
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core
{
    public class TrackDatasourceBeatport : TrackDatasourceHtml
    {
        internal TrackDatasourceBeatport(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Tracks are walked in order. With lossless set a price format containing WAV matches,
        /// otherwise one containing MP3.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            var json = "{\"items\":[";
            for (var i = 0; i < tracks.Count; i++)
            {
                var catNumber = "";
                foreach (DLL_TrackPrice trackPrice in tracks[i].Prices)
                {
                    // The first price of this store in the wanted format supplies the id; tracks
                    // with no such price are left out of the list.
                    if (trackPrice.Source.Equals(Name) && ((!lossless && trackPrice.Format.Contains("MP3")) || (lossless && trackPrice.Format.Contains("WAV"))))
                    {
                        catNumber = trackPrice.CatNumber;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(catNumber))
                {
                    // The comma is placed before every item but the first, so tracks left out
                    // leave no stray comma.
                    if (!json.EndsWith("["))
                    {
                        json += ",";
                    }
                    // The id goes in without quotes, exactly as CatNumber holds it, so ids 11 and
                    // 22 give {"items":[{"type":"track","id":11},{"type":"track","id":22}]}.
                    json = json + "{\"type\":\"track\",\"id\":" + catNumber + "}";
                }
            }
            json += "]}";
            // With no matching track the query part is {"items":[]}, and the JSON is appended
            // without URL-encoding.
            return AddToCartURL + "?" + json;
        }

        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            // The continent decides first. GB is singled out in Europe, AU in Oceania and JP in
            // Asia, North America defers to the general lookup, and any other continent code gives
            // USD.
            switch (CurrencyManager.ResolveCountryCodeToContinentCode(geoLocationCountryCode))
            {
                case "EU":
                    if (!geoLocationCountryCode.Equals("GB"))
                    {
                        return "EUR";
                    }
                    return "GBP";
                case "NA":
                    return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
                case "OC":
                    if (geoLocationCountryCode.Equals("AU"))
                    {
                        return "AUD";
                    }
                    return "USD";
                case "AS":
                    if (geoLocationCountryCode.Equals("JP"))
                    {
                        return "EUR";
                    }
                    return "USD";
                default:
                    return "USD";
            }
        }
    }
}
