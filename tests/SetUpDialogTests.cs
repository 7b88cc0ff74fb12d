using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoundHound.Dialogs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The first-run set-up dialog's choices, applied as its OK button applies them, reach
    /// ApplicationLogic's settings and are there again at the next start.
    /// </summary>
    public class SetUpDialogTests : IClassFixture<StandInFixture>
    {
        public SetUpDialogTests(StandInFixture standIn)
        {
            // The fixture is built once per class, but a new test instance is made for each test,
            // and its Reachable method can repoint the static default proxy, so the proxy is set
            // again here.
            StandInFixture.UseProxy(standIn.Port);
        }

        [Fact]
        public void TheSetUpChoicesReachTheSettings()
        {
            // A fresh GUID-named folder means no earlier run has left settings, which the first
            // assertion on HasApplicationRunBefore relies on.
            var folder = Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var session = new AppSession(folder, s => { s.GeoLocationCountryCode = "GB"; s.CurrencyCode = "GBP"; }))
                {
                    Assert.False(session.App.HasApplicationRunBefore());
                    Assert.Contains("HtmlStore", session.App.GetAvailableDatasourceNames().Keys);
                    Assert.Contains("House", session.App.GetAvailableGenresForSpecifiedDatasources(new List<string> { "HtmlStore" }));
                    // Later checked as exactly 14 days once it has been saved.
                    var twoWeeks = session.App.GetInitialFetchTimespanOptions()["2 Weeks"];

                    SetUpDialog.ApplyChoices(session.App, new List<string> { "HtmlStore" }, new List<string> { "House" }, "lossless", twoWeeks);
                }

                using (var session = new AppSession(folder))
                {
                    var settings = session.App.GetApplicationSettings();
                    Assert.True(session.App.HasApplicationRunBefore());
                    Assert.True(settings.bPreferredFormatIsLossless);
                    Assert.Equal(TimeSpan.FromDays(14), settings.DefaultFetchTimespan);

                    var suppressed = session.App.GetSupressedGenresState();
                    // Each store maps genre names to a flag that is true when the genre is
                    // suppressed, so at least one HtmlStore genre must be left on.
                    Assert.Contains(suppressed["HtmlStore"], genre => !genre.Value);
                    // Every genre of every store that was not chosen must be suppressed.
                    Assert.All(suppressed.Where(store => store.Key != "HtmlStore").SelectMany(store => store.Value), genre => Assert.True(genre.Value));
                    Assert.True(session.App.GetDatasourceSettings()["HtmlStore"]["UseWhenSearching"]);
                }
            }
            finally
            {
                // Only IOException is swallowed, so a file still held open cannot fail an
                // otherwise passing test.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
