/*
 * Pins down StringHelper's parsing and building of prices, legacy price lists, track IDs, URLs,
 * file names and cookies by feeding it fixed inputs and comparing the results. A second class
 * checks that a setting locked in LockedAppSettingManager's static list overrides a loaded value
 * and clears that list afterwards.
 */
using System.Collections.Generic;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests
{
    public class StringHelperTests
    {
        /// <summary>
        /// The cases cover a symbol prefix, an HTML entity that comes back as "€", a comma as the
        /// decimal mark in "0,20" but as a thousands separator in "1,234.50", a number with no
        /// indicator (null), and a text code followed by a space.
        /// </summary>
        [Theory]
        [InlineData("£1.49", 1.49, "£")]
        [InlineData("&euro;0,20", 0.20, "€")]
        [InlineData("1,234.50", 1234.50, null)]
        [InlineData("EUR 1.49", 1.49, "EUR")]
        public void ParsesPriceAndCurrencyIndicator(string priceString, double price, string indicator)
        {
            var priceData = StringHelper.ParsePriceDataFromString(priceString);

            // The last argument compares to 3 decimal places, so 1234.50 passes even if the parsed
            // double is not exact.
            Assert.Equal(price, priceData.Price, 3);
            Assert.Equal(indicator, priceData.CurrencyIndicator);
        }

        [Fact]
        public void AlbumOnlyHasNoPrice()
        {
            var priceData = StringHelper.ParsePriceDataFromString(" Album Only ");

            Assert.Equal(0, priceData.Price);
            // With no price, the indicator is an empty string rather than the null returned for
            // "1,234.50".
            Assert.Equal("", priceData.CurrencyIndicator);
        }

        [Fact]
        public void LegacyPricesRoundTripWithDelimitersInTheSource()
        {
            // The first source holds both a comma and a pipe, so the round trip shows neither
            // character breaks the list's encoding.
            var prices = new List<DLL_LegacyTrackPrice> { new DLL_LegacyTrackPrice("Shop, A|B", 1.5), new DLL_LegacyTrackPrice("Other", 0.99) };

            var readBack = StringHelper.LegacyPricesStringToList(StringHelper.LegacyPricesListToString(prices));

            Assert.Equal(2, readBack.Count);
            Assert.Equal("Shop, A|B", readBack[0].Source);
            Assert.Equal(1.5, readBack[0].Price);
            Assert.Equal("Other", readBack[1].Source);
            Assert.Equal(0.99, readBack[1].Price);
        }

        [Fact]
        public void TrackIdDependsOnlyOnTitleAndArtist()
        {
            var one = new DLL_Track("Night Drive (Original Mix)", "The Artist", "", "Label One", new string[0], System.DateTime.Today, "http://a/1.mp3", null);
            var two = new DLL_Track("night drive", "The Artist", "Someone", "Label Two", new[] { "House" }, System.DateTime.Today.AddDays(-3), "http://b/2.mp3", null);
            var other = new DLL_Track("Night Drive", "Another Artist", "", "Label One", new string[0], System.DateTime.Today, "http://a/1.mp3", null);

            // These two tracks differ in case, the "(Original Mix)" suffix, the third argument,
            // label, genres, date and URL, yet they share an ID.
            Assert.Equal(StringHelper.GetTrackID(one), StringHelper.GetTrackID(two));
            Assert.NotEqual(StringHelper.GetTrackID(one), StringHelper.GetTrackID(other));
            one.Title = "Café";
            two.Title = "Cafè";
            // Accents are not folded together, so "é" and "è" give different IDs.
            Assert.NotEqual(StringHelper.GetTrackID(one), StringHelper.GetTrackID(two));
        }

        [Fact]
        public void UrlHelpersKeepAnHttpsSchemeAndAnExistingQuery()
        {
            Assert.Equal("https://proxy.example:8080", StringHelper.EnsureUrlHasHttpProtocol("https://proxy.example:8080"));
            Assert.Equal("https://cdn.example/a.jpg", StringHelper.EnsureUrlHasDomain("https://cdn.example/a.jpg", "http://store.example"));
            // An existing query is joined with "&" rather than a second "?".
            Assert.Equal("http://store.example/new?page=2&per=50", StringHelper.AddQueryParametersToUrl("http://store.example/new?page=2", "per=50"));
        }

        [Fact]
        public void ABareFileNameIsCheckedInTheCurrentDirectory()
        {
            Assert.Equal("Low Tide.aiff", StringHelper.MakeFilepathSafe("Low Tide.aiff"));
        }

        [Fact]
        public void ACookieValueMayContainEqualsSigns()
        {
            // Pairs split on "; ", and only the first "=" in each pair separates name from value,
            // so "YWJjZA==" keeps its padding.
            var cookies = StringHelper.GetCookiesFromString("/", "store.example", "session=YWJjZA==; lang=en");

            Assert.Equal(new[] { "session=YWJjZA==", "lang=en" }, System.Array.ConvertAll(cookies, c => c.Name + "=" + c.Value));
        }
    }

    public class LockedAppSettingManagerTests
    {
        [Fact]
        public void LockedSettingOverridesTheLoadedValue()
        {
            LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting> { new LockedAppSetting("DontStreamPlayback", "bool", true) });
            try
            {
                var settings = LockedAppSettingManager.ParseAppSettings(new DLL_Settings { DontStreamPlayback = false, iPlayerSkipPercent = 30 });

                Assert.True(settings.DontStreamPlayback);
                Assert.Equal(30, settings.iPlayerSkipPercent);
            }
            finally
            {
                // The locked list is static, so it is emptied even on failure to keep it from
                // leaking into other tests.
                LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting>());
            }
        }
    }
}
