/*
 * Runs each configured datasource against the StandInFixture server and checks what comes back:
 * tracks listed for one genre over a date range, searches, rechecked prices converted to another
 * currency, chart lists, add-to-cart links, exchange rates, and pages or hosts that give nothing.
 * The constructor points web requests at the fixture's port, builds a fresh database file and a
 * DatasourceManager over the list from TrackDatasourceConfigFactory, with GB and GBP as the user's
 * settings. GetLatest drives that manager as a full get-latest run does, with every genre switched
 * off but one. Tests that change shared state, such as the thread culture or the proxy port, put
 * it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Core.TrackDatasourceConfiguration;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The datasources against the stores' stand-in: get-latest, search, price rechecks, charts, cart
    /// links, exchange rates and fetches that end early. Catalogue facts are from stubs/WebStandIn/data/catalogue.xml.
    /// </summary>
    public class DatasourceTests : IClassFixture<StandInFixture>, IDisposable
    {
        private readonly StandInFixture _standIn;
        /// <summary>
        /// A GUID in the file name gives each test instance its own database, so nothing one test
        /// writes is read by another.
        /// </summary>
        private readonly string _databasePath = Path.Combine(Path.GetTempPath(), "ds-tests-" + Guid.NewGuid().ToString("N") + ".s3db");
        private readonly DataAccessManager _dataAccessManager;
        private readonly DatasourceManager _manager;

        public DatasourceTests(StandInFixture standIn)
        {
            _standIn = standIn;
            // UseProxy is static and takes only a port, so the routing is not held by this
            // instance; the unreachable-host test swaps the port and restores it from
            // _standIn.Port.
            StandInFixture.UseProxy(standIn.Port);
            CurrencyManager.Setup();
            _dataAccessManager = new DataAccessManager(_databasePath);
            // The factory is initialised with this data access manager before CreateDatasourceList
            // is called on it just below.
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);
            var settings = new DLL_Settings { GeoLocationCountryCode = "GB", CurrencyCode = "GBP" };
            _manager = new DatasourceManager(TrackDatasourceConfigFactory.CreateDatasourceList(settings, new Version(1, 0)), _dataAccessManager, settings);
        }

        public void Dispose()
        {
            // Cleanup comes before File.Delete so the database connection is let go before its
            // file is removed.
            _dataAccessManager.GetDatabaseManager().Cleanup();
            File.Delete(_databasePath);
        }

        /// <summary>
        /// Leaves only the one genre of the one store on, then runs get-latest as ApplicationLogic does.
        /// </summary>
        private List<DLL_Track> GetLatest(string storeName, string genre, int days)
        {
            // The map is keyed by store, then by genre; a value of true switches that genre off.
            var supressed = _manager.GetSupressedGenres();
            foreach (var store in supressed)
            {
                // The keys are copied first so the loop can assign into the same dictionary it is
                // walking.
                foreach (var key in store.Value.Keys.ToList())
                {
                    // Every entry becomes true except the one asked for; for ("JsonStore",
                    // "Techno") only JsonStore's Techno is false, and every genre of every other
                    // store is off.
                    store.Value[key] = !(store.Key == storeName && key == genre);
                }
            }
            _manager.SetDatasourceUserSettings(new DatasourceUserSettings { SuppressedGenres = supressed });
            var tracks = new List<DLL_Track>();
            // Cursors go back to the start so the fetch begins at each datasource's first chunk
            // rather than where an earlier call stopped.
            _manager.ResetAllCursors();
            // The loop ends when no datasource has chunks left; with nothing to fetch it returns
            // an empty list.
            while (_manager.ChunksToFetch())
            {
                tracks.AddRange(_manager.GetNextChunk(FilterMode.Exclude, days));
                // Checked after each chunk, so a single chunk from another store fails the test
                // and shows the suppression did not hold.
                Assert.Equal(storeName, _manager.GetCurrentDatasourceName());
            }
            return tracks;
        }

        [Theory]
        [InlineData("Beatport", "Tech House", 7, "Ostrander|Copper Sky (Extended Mix)|Ostrander|Copper Sky (Lenny Marsh Remix)")]
        [InlineData("HtmlStore", "House", 7, "Kira Vale|Midnight Signal (Original Mix)|Kira Vale|Midnight Signal (Dub Mix)|Kira Vale|Low Tide (Original Mix)|Ostrander|Copper Sky (Extended Mix)|Ostrander|Copper Sky (Lenny Marsh Remix)")]
        [InlineData("JsonStore", "Techno", 7, "Hollis & Mbeki|Parallel Lines (Original Mix)|Hollis & Mbeki|Vector Field (Original Mix)")]
        [InlineData("TrackItDown", "Drum and Bass", 14, "Deltaform|Sub Zero Transit (Original Mix)|Deltaform|Night Bus (Original Mix)")]
        public void GetLatestReturnsTheGenresTracksOfTheDateRange(string storeName, string genre, int days, string artistsAndTitles)
        {
            var tracks = GetLatest(storeName, genre, days);

            // Artists and titles alternate in one string; "A|T1|A|T2" splits into four parts and
            // is re-paired below as "A|T1" and "A|T2".
            var expected = artistsAndTitles.Split('|');
            var found = tracks.Select(t => t.Artist + "|" + t.Title).OrderBy(s => s).ToList();
            // Both lists are sorted, so the store may return tracks in any order; a missing, extra
            // or repeated track still fails.
            var wanted = Enumerable.Range(0, expected.Length / 2).Select(i => expected[2 * i] + "|" + expected[2 * i + 1]).OrderBy(s => s).ToList();
            Assert.Equal(wanted, found);
            foreach (var track in tracks)
            {
                // Only the date part is compared, so with days = 7 any release from seven days ago
                // up to today passes.
                Assert.InRange(track.ReleaseDate.Date, DateTime.Today.AddDays(-days), DateTime.Today);
                Assert.NotEmpty(track.Prices);
                // Every price must come from the store being fetched, be above zero and carry a
                // currency.
                Assert.All(track.Prices, p => Assert.True(p.Source == storeName && p.Price > 0 && p.Currency != null));
                Assert.True(StringHelper.MediaIsValidPreview(track.PreviewURL), track.PreviewURL);
                Assert.Equal(storeName, track.Sources[0].Source);
            }
            // Get-latest records a last fetch time for the store it ran.
            Assert.True(_manager.GetLastFetchTimes().ContainsKey(storeName));
        }

        [Theory]
        [InlineData("Beatport", "Grimeknot", "Wobble Theory")]
        [InlineData("HtmlStore", "Deltaform", "Night Bus")]
        [InlineData("JsonStore", "Selene Ward", "Glass Harbour")]
        public void SearchFindsATrackByArtistAndTitle(string storeName, string artist, string title)
        {
            var results = _manager.GetRegisteredDatasourceByName(storeName).SearchTrackData(new SearchCriteria(artist, title));

            // Titles are matched by start because store titles carry a mix suffix, so "Night Bus"
            // matches "Night Bus (Original Mix)".
            Assert.Contains(results, t => t.Artist.Contains(artist) && t.Title.StartsWith(title) && t.Prices.Count > 0);
        }

        [Theory]
        [InlineData("HtmlStore", "Deltaform", "Night Bus (Original Mix)", 1.29 * 0.9, 1.2, "GBP")]
        [InlineData("JsonStore", "Kira Vale", "Low Tide (Original Mix)", 1.29 * 1.17, 1.0, "EUR")]
        public void RecheckedPriceIsTheStoresPriceInTheUsersCurrency(string storeName, string artist, string title, double storePrice, double tax, string storeCurrency)
        {
            var datasource = _manager.GetRegisteredDatasourceByName(storeName);
            // Rates are refreshed with USD as the base before the recheck so BuildAccuratePrice
            // below can convert into USD.
            CurrencyManager.RefreshExchangeRates("USD", true);

            // The query track carries only title and artist; every other field is empty, no genres
            // and DateTime.MinValue.
            var found = datasource.SearchRecheckPricesTrackData(new DLL_Track(title, artist, "", "", new string[0], DateTime.MinValue, "", ""), false);

            Assert.NotNull(found);
            var cheapest = _manager.GetCheapestAccuratePrice(found, false, "USD", false);
            // The cheapest price stays in the store's own currency; conversion to USD happens only
            // in BuildAccuratePrice.
            Assert.Equal(storeCurrency, cheapest.Currency);
            // Both figures follow from the feed's rates: USD per GBP directly, USD per EUR as that
            // rate divided by the EUR per GBP rate.
            var usdPerStoreCurrency = storeCurrency == "GBP" ? 1.27 : 1.27 / 1.17;
            // For the HtmlStore row: 1.29 × 0.9 = 1.161, rounded to 1.16, × 1.2 = 1.392, × 1.27 ≈
            // 1.77 USD; for JsonStore: 1.29 × 1.17 ≈ 1.51, × 1.0 × (1.27 / 1.17) ≈ 1.64 USD.
            Assert.Equal(Math.Round(storePrice, 2) * tax * usdPerStoreCurrency, datasource.BuildAccuratePrice(cheapest, false, "USD"), 2);
        }

        [Fact]
        public void APriceTheConfigDividesReadsTheSameOnACommaDecimalMachine()
        {
            var datasource = _manager.GetRegisteredDatasourceByName("JsonStore");
            // Adds a post-processing step that divides the scraped price by the string "2".
            datasource.Configuration.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess> { new PostProcess { Type = "math", Match = "divide", Value = "2" } };
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator and a dot as group separator, so a
            // culture-dependent parse of "1.51" would read 151.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var found = datasource.SearchRecheckPricesTrackData(new DLL_Track("Low Tide (Original Mix)", "Kira Vale", "", "", new string[0], DateTime.MinValue, "", ""), false);

                // 1.29 × 1.17 ≈ 1.5093, rounded to 1.51, halved gives 0.755.
                Assert.Equal(Math.Round(1.29 * 1.17, 2) / 2, found.Prices[0].Price, 3);
            }
            finally
            {
                // The thread's culture is restored even if the assertion throws, so later tests on
                // this thread parse as before.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EachChartUrlOfAGenreGivesItsTracks()
        {
            var datasource = _manager.GetRegisteredDatasourceByName("JsonStore");
            // A second chart address is added for the same store, copying the first with an extra
            // query parameter.
            datasource.Configuration.BaseChartURLs.Add(datasource.Configuration.BaseChartURLs[0] + "&list=2");
            // True switches a genre off, so only Techno is left on.
            datasource.SetSupressedGenres(datasource.GetAllGenres().Keys.ToDictionary(g => g, g => g != "Techno"));

            var charts = datasource.GetChartURLs();

            // With two chart addresses for one genre, the second is named with a number after the
            // genre.
            Assert.Equal(new[] { "Techno", "Techno 2" }, charts.Keys);
            Assert.All(charts, chart => Assert.NotEmpty(datasource.GetChartTracks(chart.Key, chart.Value)));
        }

        [Fact]
        public void CartLinksTakeTheStoresCatalogueNumberInTheWantedFormat()
        {
            var beatport = _manager.GetRegisteredDatasourceByName("Beatport");
            var tracks = beatport.SearchTrackData(new SearchCriteria("Ostrander", "Copper Sky"));
            // The first track was found at another store too; the second has no MP3 price.
            var id = tracks[0].Prices.Find(p => p.Format == "MP3").CatNumber;
            // Inserted at index 0, so the first price in the list belongs to another store and has
            // a different format and number.
            tracks[0].Prices.Insert(0, new DLL_TrackPrice("HtmlStore", "GBP", 1.29) { Format = "MP3 320", CatNumber = "HS-1" });
            tracks[1].Prices.RemoveAll(p => p.Format == "MP3");

            // The expected JSON item list holds just the first track's id, taken from the MP3
            // price read above.
            Assert.Equal(beatport.AddToCartURL + "?{\"items\":[{\"type\":\"track\",\"id\":" + id + "}]}", beatport.GetAddTracksToCartURL(tracks, false));

            var jsonStore = _manager.GetRegisteredDatasourceByName("JsonStore");
            var track = jsonStore.SearchTrackData(new SearchCriteria("Kira Vale", "Low Tide"))[0];
            // With true the link asks for FLAC in its last parameter.
            Assert.EndsWith("format[0]=FLAC", jsonStore.GetAddTracksToCartURL(new List<DLL_Track> { track }, true));

            var htmlStore = _manager.GetRegisteredDatasourceByName("HtmlStore");
            // Only once HtmlStore is marked multi-item capable does its link use the indexed
            // catno[n] parameters checked below.
            htmlStore.CartIsMultiItemCapable = true;
            // The track was found at JsonStore, so HtmlStore has to pick its own price, HS-2, from
            // the track's list.
            track.AddPrice(new DLL_TrackPrice("HtmlStore", "GBP", 1.16) { Format = "MP3 320", CatNumber = "HS-2" });
            Assert.Contains("catno[0]=HS-2&", htmlStore.GetAddTracksToCartURL(new List<DLL_Track> { track }, false));
        }

        [Fact]
        public void ExchangeRatesParseFromTheFeed()
        {
            var gbp = new ExchangeRateFetcher("gbp");
            var eur = new ExchangeRateFetcher("eur");

            // Rates are read against the base currency given to the fetcher.
            Assert.Equal(1.17, gbp.ExchangeRate("EUR"), 4);
            // The lookup takes the currency code in lower case as well.
            Assert.Equal(188.4, gbp.ExchangeRate("jpy"), 4);
            // A cross rate: from a euro base, USD is 1.27 / 1.17 ≈ 1.0855, checked to three
            // places.
            Assert.Equal(1.27 / 1.17, eur.ExchangeRate("USD"), 3);
            Assert.False(eur.ExchangeRateExists("XYZ"));
        }

        [Fact]
        public void EmptyPagesAndUnreachableHostsEndTheFetchCleanly()
        {
            // No catalogue track is filed under this genre.
            Assert.Empty(GetLatest("TrackItDown", "Hardcore", 30));
            // The release lists this store's tracks come from are fixed to https, which the stand-in
            // does not serve, so its listing rows yield no tracks.
            Assert.Empty(GetLatest("WhatPeoplePlay", "House", 30));
            // A reply that is not JSON, or has no track list, is a page without tracks.
            var jsonStore = _manager.GetRegisteredDatasourceByName("JsonStore");
            // Both replies are handed in directly, with no request made: JSON without a track
            // list, then a body that is not JSON at all.
            Assert.Empty(jsonStore.ExtractTrackDataFromResponse("http://json-store.example/api/v1/search?page=1", "{\"error\":\"busy\"}", false, true).GetTracksFound());
            Assert.Empty(jsonStore.ExtractTrackDataFromResponse("http://json-store.example/api/v1/search?page=1", "<error />", false, true).GetTracksFound());

            // Nothing answers on port 1, so each request below fails to connect.
            StandInFixture.UseProxy(1);
            try
            {
                // With no host reachable, get-latest, search and the rate fetch each give an empty
                // result or false rather than throwing.
                Assert.Empty(GetLatest("HtmlStore", "House", 7));
                Assert.Empty(_manager.GetRegisteredDatasourceByName("JsonStore").SearchTrackData(new SearchCriteria("Kira Vale", "Low Tide")));
                Assert.False(new ExchangeRateFetcher("gbp").ExchangeRatesExist());
            }
            finally
            {
                // The fixture's port goes back even on failure, as other tests in the class share
                // the fixture.
                StandInFixture.UseProxy(_standIn.Port);
            }
        }
    }
}
