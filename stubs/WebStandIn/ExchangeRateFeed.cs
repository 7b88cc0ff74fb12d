// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the feed at
// http://<country code>.fxexchangerate.com/rss.xml read by ExchangeRateFetcher. The subdomain is a
// country code of the catalogue (uk, us, de, ...) or a currency code (gbp, eur, ...); the feed has
// one item per other currency of the rate table, in the form ExchangeRateFetcher parses:
// title "Euro(EUR)", description "1 British Pound Sterling = 1.17000 Euro at ... UTC".
using System;
using System.Globalization;
using System.Text;

namespace WebStandIn
{
    internal class ExchangeRateFeed : ISiteGroup
    {
        private const string FeedDomain = ".fxexchangerate.com";

        private readonly Catalogue _catalogue;

        public ExchangeRateFeed(Catalogue catalogue)
        {
            _catalogue = catalogue;
        }

        public bool ServesHost(string host)
        {
            return host.EndsWith(FeedDomain);
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var subdomain = request.Host.Substring(0, request.Host.Length - FeedDomain.Length);
            string baseCurrency;
            if (!_catalogue.Countries.TryGetValue(subdomain, out baseCurrency))
            {
                baseCurrency = subdomain.ToUpperInvariant();
            }
            if (request.Path != "/rss.xml" || !_catalogue.PerBase.ContainsKey(baseCurrency))
            {
                return StandInResponse.NotFound(request.Host + request.Path);
            }
            var now = DateTime.UtcNow;
            var stamp = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
            var baseName = _catalogue.CurrencyNames[baseCurrency];
            var xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\">\n<channel>\n");
            xml.Append("<title>").Append(Catalogue.Html(baseName)).Append('(').Append(baseCurrency).Append(") Exchange Rates</title>\n");
            xml.Append("<link>http://").Append(request.Host).Append("/</link>\n");
            xml.Append("<description>Latest exchange rates for ").Append(Catalogue.Html(baseName)).Append("</description>\n");
            xml.Append("<lastBuildDate>").Append(now.ToString("r", CultureInfo.InvariantCulture)).Append("</lastBuildDate>\n");
            foreach (var code in _catalogue.PerBase.Keys)
            {
                if (code == baseCurrency)
                {
                    continue;
                }
                var rate = _catalogue.Convert(1, baseCurrency, code);
                xml.Append("<item>\n<title>").Append(Catalogue.Html(_catalogue.CurrencyNames[code])).Append('(').Append(code).Append(")</title>\n");
                xml.Append("<link>http://").Append(request.Host).Append('/').Append(baseCurrency.ToLowerInvariant()).Append('/').Append(code.ToLowerInvariant()).Append(".html</link>\n");
                xml.Append("<description>1 ").Append(Catalogue.Html(baseName)).Append(" = ").Append(rate.ToString("0.00000##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(Catalogue.Html(_catalogue.CurrencyNames[code])).Append(" at ").Append(stamp).Append("</description>\n");
                xml.Append("<pubDate>").Append(now.ToString("r", CultureInfo.InvariantCulture)).Append("</pubDate>\n</item>\n");
            }
            xml.Append("</channel>\n</rss>\n");
            return StandInResponse.Text("application/rss+xml; charset=utf-8", xml.ToString());
        }
    }
}
