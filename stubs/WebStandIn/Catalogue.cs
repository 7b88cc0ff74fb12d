// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the catalogue that
// every generated page is built from (data/catalogue.xml), with the price, date, search and
// paging helpers the sites share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace WebStandIn
{
    internal class CatalogueRelease
    {
        public string Id;
        public string CatalogueNumber;
        public string Title;
        public string Label;
        public DateTime ReleaseDate;
        public bool Compilation;
        public List<string> Stores = new List<string>();
        public List<CatalogueTrack> Tracks = new List<CatalogueTrack>();
    }

    internal class CatalogueTrack
    {
        public string Id;
        public string Title;
        public string Mix;
        public string Artist;
        public string Remixer;
        public List<string> Genres = new List<string>();
        public int Bpm;
        public int Plays;
        public double Mp3;
        public double Wav;
        public CatalogueRelease Release;

        public string FullTitle
        {
            get { return Title + " (" + Mix + ")"; }
        }

        public bool IsReleased
        {
            get { return Release.ReleaseDate <= DateTime.Today; }
        }

        /// <summary>
        /// Every term must appear, ignoring case and punctuation, somewhere in the track's title,
        /// mix, artist, remixer, label or release title. Unreplaced URL tokens such as __ARTIST__
        /// count as empty terms.
        /// </summary>
        public bool Matches(IEnumerable<string> terms)
        {
            var text = " " + Catalogue.Normalise(string.Join(" ", Title, Mix, Artist, Remixer, Release.Label, Release.Title)) + " ";
            var words = new List<string>();
            foreach (var term in terms)
            {
                if (term == null || (term.StartsWith("__") && term.EndsWith("__")))
                {
                    continue;
                }
                words.AddRange(Catalogue.Normalise(term).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return words.Count > 0 && words.All(w => text.Contains(w));
        }
    }

    internal class StoreGenre
    {
        public string Name;
        public string Slug;
        public List<string> Covers = new List<string>();
    }

    internal class StoreDefinition
    {
        public string Name;
        public string Currency;
        public double PriceFactor;
        public int PageSize;
        public List<StoreGenre> Genres = new List<StoreGenre>();
        public List<CatalogueTrack> Tracks = new List<CatalogueTrack>();

        public StoreGenre GenreBySlug(string slug)
        {
            return Genres.FirstOrDefault(g => g.Slug == slug);
        }

        /// <summary>The store's genres that file the track, in the store's genre order.</summary>
        public List<StoreGenre> GenresOf(CatalogueTrack track)
        {
            return Genres.Where(g => g.Covers.Any(c => track.Genres.Contains(c))).ToList();
        }

        public bool InGenre(CatalogueTrack track, StoreGenre genre)
        {
            return genre.Covers.Any(c => track.Genres.Contains(c));
        }

        public List<CatalogueRelease> Releases
        {
            get { return Tracks.Select(t => t.Release).Distinct().ToList(); }
        }
    }

    internal class Catalogue
    {
        public string BaseCurrency;
        public Dictionary<string, string> CurrencyNames = new Dictionary<string, string>();
        public Dictionary<string, double> PerBase = new Dictionary<string, double>();
        public Dictionary<string, string> Countries = new Dictionary<string, string>();
        public Dictionary<string, StoreDefinition> Stores = new Dictionary<string, StoreDefinition>();
        public List<CatalogueRelease> Releases = new List<CatalogueRelease>();

        public static Catalogue Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var catalogue = new Catalogue();
            var rates = root.Element("Rates");
            catalogue.BaseCurrency = (string)rates.Attribute("base");
            foreach (var rate in rates.Elements("Rate"))
            {
                catalogue.CurrencyNames[(string)rate.Attribute("code")] = (string)rate.Attribute("name");
                catalogue.PerBase[(string)rate.Attribute("code")] = Number(rate, "perBase");
            }
            foreach (var country in root.Element("Countries").Elements("Country"))
            {
                catalogue.Countries[(string)country.Attribute("code")] = (string)country.Attribute("currency");
            }
            foreach (var store in root.Element("Stores").Elements("Store"))
            {
                var definition = new StoreDefinition
                {
                    Name = (string)store.Attribute("name"),
                    Currency = (string)store.Attribute("currency"),
                    PriceFactor = Number(store, "priceFactor"),
                    PageSize = (int)Number(store, "pageSize")
                };
                foreach (var genre in store.Elements("Genre"))
                {
                    definition.Genres.Add(new StoreGenre { Name = (string)genre.Attribute("name"), Slug = (string)genre.Attribute("slug"), Covers = List((string)genre.Attribute("covers"), ',') });
                }
                catalogue.Stores[definition.Name] = definition;
            }
            foreach (var element in root.Elements("Release"))
            {
                var release = new CatalogueRelease
                {
                    Id = (string)element.Attribute("id"),
                    CatalogueNumber = (string)element.Attribute("catalogueNumber"),
                    Title = (string)element.Attribute("title"),
                    Label = (string)element.Attribute("label"),
                    ReleaseDate = DateTime.Today.AddDays(-Number(element, "releasedDaysAgo")),
                    Compilation = (string)element.Attribute("compilation") == "true",
                    Stores = List((string)element.Attribute("stores"), ' ')
                };
                foreach (var item in element.Elements("Track"))
                {
                    release.Tracks.Add(new CatalogueTrack
                    {
                        Id = (string)item.Attribute("id"),
                        Title = (string)item.Attribute("title"),
                        Mix = (string)item.Attribute("mix"),
                        Artist = (string)item.Attribute("artist"),
                        Remixer = (string)item.Attribute("remixer") ?? "",
                        Genres = List((string)item.Attribute("genres"), ','),
                        Bpm = (int)Number(item, "bpm"),
                        Plays = (int)Number(item, "plays"),
                        Mp3 = Number(item, "mp3"),
                        Wav = Number(item, "wav"),
                        Release = release
                    });
                }
                catalogue.Releases.Add(release);
                foreach (var storeName in release.Stores)
                {
                    catalogue.Stores[storeName].Tracks.AddRange(release.Tracks);
                }
            }
            foreach (var store in catalogue.Stores.Values)
            {
                // Newest first, as the stores list them; the parsers stop at the first older track.
                store.Tracks = store.Tracks.OrderByDescending(t => t.Release.ReleaseDate).ThenBy(t => t.Id).ToList();
            }
            return catalogue;
        }

        public CatalogueTrack FindTrack(string id)
        {
            return Releases.SelectMany(r => r.Tracks).FirstOrDefault(t => t.Id == id);
        }

        public CatalogueRelease FindRelease(string id)
        {
            return Releases.FirstOrDefault(r => r.Id == id);
        }

        public double Convert(double amount, string fromCurrency, string toCurrency)
        {
            return amount / PerBase[fromCurrency] * PerBase[toCurrency];
        }

        /// <summary>The store's price for a catalogue price, in the currency asked for.</summary>
        public double StorePrice(StoreDefinition store, double basePrice, string currency)
        {
            return Math.Round(Convert(basePrice * store.PriceFactor, BaseCurrency, currency), 2);
        }

        /// <summary>The currency a session asked for, when the rate table knows it; else the store's own.</summary>
        public string CurrencyOrDefault(string wanted, StoreDefinition store)
        {
            return wanted != null && PerBase.ContainsKey(wanted.ToUpperInvariant()) ? wanted.ToUpperInvariant() : store.Currency;
        }

        /// <summary>A price as an HTML page shows it: "&amp;pound;1.29", "&amp;euro;1.29", "$1.29", else "AUD 1.29".</summary>
        public static string HtmlPrice(double price, string currency)
        {
            var amount = price.ToString("0.00", CultureInfo.InvariantCulture);
            switch (currency)
            {
                case "GBP":
                    return "&pound;" + amount;
                case "EUR":
                    return "&euro;" + amount;
                case "USD":
                    return "$" + amount;
                default:
                    return currency + " " + amount;
            }
        }

        public static string Money(double price)
        {
            return price.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Lower case, letters and digits only, one space between words.</summary>
        public static string Normalise(string text)
        {
            var builder = new StringBuilder();
            foreach (var character in (text ?? "").ToLowerInvariant())
            {
                builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
            }
            return string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static string Slug(string text)
        {
            return Normalise(text).Replace(' ', '-');
        }

        /// <summary>One page of a list (pages count from 1); more tells whether a later page has items.</summary>
        public static List<T> Page<T>(List<T> items, int page, int size, out bool more)
        {
            var start = (Math.Max(page, 1) - 1) * size;
            more = items.Count > start + size;
            return items.Skip(start).Take(size).ToList();
        }

        /// <summary>A page number as given, or 1 when it is absent, unreadable or below 1.</summary>
        public static int PageNumber(string text)
        {
            int page;
            return int.TryParse(text, out page) && page > 0 ? page : 1;
        }

        /// <summary>A date parameter in the given format, or null when absent or unreadable.</summary>
        public static DateTime? ParseDate(string value, string format)
        {
            DateTime date;
            if (value != null && DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }

        public static bool InRange(DateTime date, DateTime? from, DateTime? to)
        {
            return (from == null || date.Date >= from.Value.Date) && (to == null || date.Date <= to.Value.Date);
        }

        public static string Html(string text)
        {
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public static string Json(string text)
        {
            if (text == null)
            {
                return "null";
            }
            var builder = new StringBuilder("\"");
            foreach (var character in text)
            {
                switch (character)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    default:
                        if (character < ' ' || character > '~')
                        {
                            builder.Append("\\u").Append(((int)character).ToString("x4"));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            return builder.Append('"').ToString();
        }

        public static string Url(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }

        private static double Number(XElement element, string name)
        {
            return double.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
        }

        public static List<string> List(string value, char separator)
        {
            return (value ?? "").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
    }
}
