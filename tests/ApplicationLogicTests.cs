/*
 * Drives ApplicationLogic through AppSession the way its window does, fetching from the stores
 * that StandInFixture serves on its port. The tests check the playlist, shortlist, history,
 * filters, preloads, prices, packages and saved state that result. StartWithStores sets the
 * country and currency, refreshes exchange rates and chooses stores with the House genre.
 * StartWithLatest adds a seven-day fetch from HtmlStore, giving the five-track playlist that most
 * tests begin with. After each step that starts a background job, a test calls WaitForJob before
 * it reads the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using APICommon.Common;
using Core;
using Core.SyncLogic;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of ApplicationLogic that run without the maker's server, driven as the window
    /// drives them, against the stores' stand-in. In the last 7 days HtmlStore's House lists
    /// three Kira Vale tracks on Northbound Audio and two Ostrander tracks on Tessellate Records.
    /// </summary>
    public class ApplicationLogicTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// xUnit shares one StandInFixture across this class but builds the class anew for each
        /// test, so every test points the program's requests at the fixture's port before it starts
        /// a session.
        /// </summary>
        public ApplicationLogicTests(StandInFixture standIn)
        {
            StandInFixture.UseProxy(standIn.Port);
        }

        private static AppSession StartWithStores(string dataFolder, params string[] stores)
        {
            // Country GB and currency GBP are set through the settings callback, before the lists
            // load, and the rates are refreshed so fetched prices come out in GBP, as the tests
            // assert.
            var session = new AppSession(dataFolder, s => { s.GeoLocationCountryCode = "GB"; s.CurrencyCode = "GBP"; });
            session.App.RefreshExchangeRates();
            // Only the given stores are fetched from, each limited to the House genre.
            session.App.SetPreferredDatasourceGenres(stores.ToList(), new List<string> { "House" });
            return session;
        }

        private static AppSession StartWithLatest(string dataFolder = null)
        {
            var session = StartWithStores(dataFolder, "HtmlStore");
            session.App.GetLatestTracks(7);
            session.WaitForJob();
            return session;
        }

        /// <summary>
        /// Each entry is 'artist - title'; sorting before joining with ', ' makes comparisons
        /// independent of playlist order.
        /// </summary>
        private static string Names(IEnumerable<DLL_Track> tracks)
        {
            return string.Join(", ", tracks.Select(t => t.Artist + " - " + t.Title).OrderBy(n => n));
        }

        [Fact]
        public void GetLatestFillsThePlaylist()
        {
            using (var session = StartWithLatest())
            {
                var playlist = session.App.GetPlaylistArray();

                Assert.Equal("Kira Vale - Low Tide (Original Mix), Kira Vale - Midnight Signal (Dub Mix), Kira Vale - Midnight Signal (Original Mix), Ostrander - Copper Sky (Extended Mix), Ostrander - Copper Sky (Lenny Marsh Remix)", Names(playlist));
                // Every price is in the session's GBP, and every preview points at the HtmlStore
                // pages.
                Assert.All(playlist, t => Assert.Equal("GBP", t.Prices[0].Currency));
                Assert.All(playlist, t => Assert.StartsWith("http://html-store.example/", t.PreviewURL));

                // a list already over the limit (its loads take no limit) takes no more tracks
                ApplicationLogic.MaxTracklistItems = 3;
                // MaxTracklistItems is a static field, so the value 3 applies to the whole
                // process; the five-track playlist is already over it, so the new track is refused
                // and the result is empty.
                Assert.Empty(session.App.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { new DLL_Track("Glass Harbour", "Mara Quill", null, "Northbound Audio", new[] { "House" }, DateTime.Today, null, null) }, false));
            }
        }

        [Fact]
        public void NextPreviousAndNextArtistMoveTheCursorAndMarkListened()
        {
            using (var session = StartWithLatest())
            {
                var playlist = session.App.GetPlaylistArray();
                // Playing from a track puts the cursor there; Next then moves to index 1 and marks
                // the track it left as listened, and Previous goes back to index 0.
                session.App.PlayFromPlaylistTrack(playlist[0]);
                Assert.Same(playlist[0], session.App.GetPlayingTrack());

                session.App.PlayNextPlaylistTrack();
                Assert.Same(playlist[1], session.App.GetPlayingTrack());
                Assert.True(playlist[0].Listened);

                session.App.PlayPreviousPlaylistTrack();
                Assert.Same(playlist[0], session.App.GetPlayingTrack());

                // Next artist skips ahead to a track whose artist differs from the one playing.
                session.App.PlayNextArtistPlaylistTrack();
                Assert.NotEqual(playlist[0].Artist, session.App.GetPlayingTrack().Artist);
                // The store's previews expire, so each play asks for a freshly stamped URL.
                Assert.Equal(new URLStructure(session.App.GetPlayingTrack().PreviewURL).GetBaseUrl(), new URLStructure(session.Player.PlayedUrls.Last()).GetBaseUrl());

                // with debug logging on, as the program starts, next artist on the last track ends the list
                log4net.Config.BasicConfigurator.Configure(new log4net.Appender.MemoryAppender());
                try
                {
                    // No later track by another artist follows the last one, so nothing is left
                    // playing.
                    session.App.PlayFromPlaylistTrack(playlist.Last());
                    session.App.PlayNextArtistPlaylistTrack();
                    Assert.Null(session.App.GetPlayingTrack());
                }
                finally
                {
                    // Resetting removes the memory appender, so later tests run without this
                    // logging setup.
                    log4net.LogManager.ResetConfiguration();
                }
            }
        }

        [Fact]
        public void LikingATrackAddsItToTheShortlist()
        {
            using (var session = StartWithLatest())
            {
                var track = session.App.GetPlaylistArray()[2];

                // True on the first like; the second like of the same track below gives False.
                Assert.True(session.App.LikePlaylistTrack(track, true));

                Assert.Equal(track.Title, Assert.Single(session.App.GetShortlistArray()).Title);

                // liked again from a listing without genres, it stays one row
                var again = new DLL_Track(track.Title, track.Artist, track.Remixer, track.PublishingLabel, new string[0], track.ReleaseDate, null, null);
                again.AddPrice("JsonStore", "GBP", 1.29);
                again.AddSource("JsonStore", "http://json-store.example/track/1");
                Assert.False(session.App.LikePlaylistTrack(again, true));
                Assert.Single(session.App.GetShortlistArray());

                // the shortlist keeps no history, so unmarking one of its tracks touches none
                session.App.GetShortlistManager().MarkTrackNotListened(track, true, false);
                Assert.False(track.Listened);
            }
        }

        [Fact]
        public void AFilterRemovesMatchingTracks()
        {
            using (var session = StartWithLatest())
            {
                // The filter value is lower case yet removes the second artist's capitalised
                // credits, so the contains match ignores case; 5 − 2 = 3 tracks remain.
                session.App.AddFilterAndFilterPlaylist(new DLL_Filter("artist", "exclude", "ostrander", "contains"));
                session.WaitForJob();

                Assert.DoesNotContain(session.App.GetPlaylistArray(), t => t.Artist == "Ostrander");
                Assert.Equal(3, session.App.GetPlaylistArray().Count);
            }
        }

        [Fact]
        public void RemovingByLabelFollowsTheLabelCounts()
        {
            using (var session = StartWithLatest())
            {
                var counts = session.App.GetPlaylistLabelCounts();
                // Counts come keyed by label; ordering the 'label:count' strings makes the check
                // independent of dictionary order, here three tracks on one label and two on the
                // other.
                Assert.Equal(new[] { "Northbound Audio:3", "Tessellate Records:2" }, counts.Select(c => c.Key + ":" + c.Value).OrderBy(c => c));

                // Removal runs as a job; afterwards only the three tracks of the remaining label
                // are left, and the counts show only that label.
                session.App.RemoveTracksFromPlaylistByLabel("Tessellate Records");
                session.WaitForJob();

                Assert.All(session.App.GetPlaylistArray(), t => Assert.Equal("Northbound Audio", t.PublishingLabel));
                Assert.Equal("Northbound Audio:3", string.Join(",", session.App.GetPlaylistLabelCounts().Select(c => c.Key + ":" + c.Value)));
            }
        }

        [Fact]
        public void PreloadingWritesThePreviewFiles()
        {
            using (var session = StartWithLatest())
            {
                // Preloading the playlist writes each preview into the preload folder and records
                // its local path on the track; the asserts expect one non-empty file per track,
                // five in all.
                session.App.PreloadTracks(TrackListType.Playlist);
                session.WaitForJob();

                var playlist = session.App.GetPlaylistArray();
                Assert.All(playlist, t => Assert.True(t.IsPreloaded() && File.Exists(t.PreloadedPreviewURL) && new FileInfo(t.PreloadedPreviewURL).Length > 0, t.Title));
                Assert.Equal(playlist.Count, Directory.GetFiles(Path.Combine(session.DataFolder, "preload")).Length);
            }
        }

        [Fact]
        public void RecheckingPricesAddsTheOtherStoresPricesToTheShortlist()
        {
            // Both stores are fetched from, so the shortlisted track can gain prices from a second
            // store.
            using (var session = StartWithStores(null, "HtmlStore", "JsonStore"))
            {
                session.App.GetLatestTracks(7);
                session.WaitForJob();
                var track = session.App.GetPlaylistArray().First(t => t.Title == "Low Tide (Original Mix)");
                session.App.LikePlaylistTrack(track, true);
                var liked = session.App.GetShortlistArray().Single();
                // This is the number of different stores pricing the liked track before the
                // recheck; the assert expects more afterwards and prints every price if there are
                // not.
                var storesBefore = liked.Prices.Select(p => p.Source).Distinct().Count();

                session.App.RecheckPrices();
                session.WaitForJob();

                liked = session.App.GetShortlistArray().Single();
                Assert.True(liked.Prices.Select(p => p.Source).Distinct().Count() > storesBefore, string.Join(";", liked.Prices.Select(p => p.Source + " " + p.Currency + " " + p.Price)));
                // The last comma-separated part of the cheapest-price text must start with the
                // pound sign, so the price is shown in the session's GBP.
                Assert.StartsWith("£", session.App.GetCheapestPriceForTrackAsString(liked).Split(',').Last());
            }
        }

        [Fact]
        public void HeardTracksAreSkippedOnTheNextGetLatestUntilMarkedNotListened()
        {
            using (var session = StartWithLatest())
            {
                // both artists' tracks, as each history look-up holds its track's artists
                Func<string, DLL_Track> track = title => session.App.GetPlaylistArray().First(t => t.Title == title);
                // Four of the five tracks are heard and two of them are then unmarked, so history
                // keeps one track of each artist; the next fetch skips those two and returns 5 − 2
                // = 3.
                foreach (var heard in new[] { "Low Tide (Original Mix)", "Copper Sky (Extended Mix)", "Midnight Signal (Original Mix)", "Copper Sky (Lenny Marsh Remix)" })
                {
                    session.App.MarkPlaylistTrackAsListened(track(heard), true);
                }
                session.App.MarkPlaylistTracksAsNotListened(new List<DLL_Track> { track("Low Tide (Original Mix)"), track("Copper Sky (Extended Mix)") }, true);
                // Clearing the playlist lets the fetch refill it from nothing, so only history
                // decides what comes back.
                session.App.ClearPlaylist();

                session.App.GetLatestTracks(7);
                session.WaitForJob();

                Assert.Equal("Kira Vale - Low Tide (Original Mix), Kira Vale - Midnight Signal (Dub Mix), Ostrander - Copper Sky (Extended Mix)", Names(session.App.GetPlaylistArray()));
            }
        }

        [Fact]
        public void ATrackIsOneShortlistRowWhicheverWayAStoreWritesItsArtists()
        {
            using (var session = new AppSession())
            {
                // Each listing is 'store|artists': the first store writes both artists
                // comma-separated, and the second writes one artist featuring the other.
                foreach (var listing in new[] { "Beatport|Selene Ward, Mara Quill", "JsonStore|Mara Quill feat. Selene Ward" })
                {
                    var store = listing.Split('|');
                    var track = new DLL_Track("Glass Harbour (Original Mix)", store[1], null, "Northbound Audio", new[] { "House" }, DateTime.Today, null, null);
                    track.AddPrice(store[0], "GBP", 1.29);
                    track.AddSource(store[0], "http://" + store[0] + ".example/track/1");
                    session.App.LikePlaylistTrack(track, true);
                }

                // Both likes land in one row whose prices come from both stores, in the order they
                // were liked.
                Assert.Equal(new[] { "Beatport", "JsonStore" }, Assert.Single(session.App.GetShortlistArray()).Prices.Select(p => p.Source));
            }
        }

        [Fact]
        public void AutoSyncNeedsASignedInAccount()
        {
            using (var session = new AppSession())
            {
                // With no signed-in account the toggle fails, and the session's message log gets a
                // dialog whose title asks for an account; StartsWith matches the 'title: message'
                // entry by that title.
                Assert.False(session.App.ToggleAutoSyncState());

                Assert.Contains(session.Messages, m => m.StartsWith("Facebook Account Required for AutoSync"));
            }
        }

        [Fact]
        public void AnUnknownFixCodeIsTheJobsLastWord()
        {
            using (var session = new AppSession())
            {
                var shown = new List<string>();
                // Job frame updates are collected under a lock, and empty messages are skipped
                // when the last one is read.
                session.App.JobFrameUpdateEvent += (message, progress, result, showCancel) => { lock (shown) { shown.Add(message); } };

                // True means the fix job started; the unknown code is reported only as the job's
                // final non-empty message.
                Assert.True(session.App.ApplyFix("FIX-1234"));
                session.WaitForJob();

                lock (shown)
                {
                    Assert.Equal("Fix code not recognised", shown.Last(m => !string.IsNullOrEmpty(m)));
                }
            }
        }

        [Fact]
        public void TaggingAPlainWavOrAiffKeepsTheTagsInsideTheFile()
        {
            var wav = Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N") + ".wav");
            var aiff = Path.ChangeExtension(wav, ".aiff");
            try
            {
                // 16-bit mono PCM, 1000 silent samples, no tags
                var samples = new byte[2000];
                // Writes a 44-byte PCM WAV header: a RIFF size of 36 + 2000 = 2036, a 16-byte fmt
                // chunk with format 1 (PCM), one channel, 44100 Hz, a byte rate of 44100 × 2 =
                // 88200, a block align of 2 and 16 bits, then a data chunk of 2000 bytes, so the
                // file is 2044 bytes long.
                using (var writer = new BinaryWriter(File.Create(wav)))
                {
                    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                    writer.Write(36 + samples.Length);
                    writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)1);
                    writer.Write(44100);
                    writer.Write(88200);
                    writer.Write((short)2);
                    writer.Write((short)16);
                    writer.Write(Encoding.ASCII.GetBytes("data"));
                    writer.Write(samples.Length);
                    writer.Write(samples);
                }
                // The program's own converter makes the AIFF copy, so both files start without
                // tags.
                new SoundHound.AudioConverter().ConvertWavToAiff(wav, aiff);

                foreach (var path in new[] { wav, aiff })
                {
                    // TagFile must write the tags inside the file and keep the container size
                    // right, so the size field still equals the file length minus the 8 bytes of
                    // ID and size.
                    Assert.True(ApplicationLogic.TagFile(path, new TrackTAGS { Title = "Low Tide", Artist = "Kira Vale" }, null));

                    // the size in the header: little-endian in RIFF (WAV), big-endian in FORM (AIFF)
                    var bytes = File.ReadAllBytes(path);
                    var size = bytes.Skip(4).Take(4).ToArray();
                    if (path == aiff)
                    {
                        // Reversing the four bytes lets BitConverter, which reads in the machine's
                        // byte order, get the big-endian FORM size on a little-endian machine.
                        Array.Reverse(size);
                    }
                    Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(size, 0));
                    // Reading the file back with TagLib shows that the title is stored where a tag
                    // reader finds it.
                    using (var file = TagLib.File.Create(path))
                    {
                        Assert.Equal("Low Tide", file.Tag.Title);
                    }
                }
            }
            finally
            {
                File.Delete(wav);
                File.Delete(aiff);
            }
        }

        [Fact]
        public void AnExportedPackageRestoresThePlaylistInAFreshDataFolder()
        {
            // The package file lies outside every session folder, so it survives the first
            // session's Dispose.
            var package = Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N") + SyncHelper.PackageFileExtension);
            try
            {
                string exported;
                using (var session = StartWithLatest())
                {
                    exported = Names(session.App.GetPlaylistArray());
                    // Each export runs as a job and reports a saved message; two such messages
                    // show that both exports finished.
                    Assert.True(SyncHelper.ExportPackage(package, new List<SyncDataType> { SyncDataType.Playlist }));
                    session.WaitForJob();
                    // a second package job in the same run opens the package database again
                    Assert.True(SyncHelper.ExportPackage(package, new List<SyncDataType> { SyncDataType.Playlist }));
                    session.WaitForJob();
                    Assert.Equal(2, session.Messages.Count(m => m.StartsWith("Export package: The package was saved")));
                }
                Assert.True(File.Exists(package));

                // A fresh session starts with an empty playlist, and importing with Overwrite must
                // give back exactly the exported names.
                using (var session = new AppSession())
                {
                    Assert.Empty(session.App.GetPlaylistArray());
                    Assert.True(SyncHelper.ImportPackage(package, new List<SyncImportAction> { new SyncImportAction { DataType = SyncDataType.Playlist, WriteAction = SynchWriteAction.Overwrite } }));
                    session.WaitForJob();

                    Assert.Equal(exported, Names(session.App.GetPlaylistArray()));
                }
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public void ClosingSavesTheListsFiltersAndSettings()
        {
            // The folder is passed in, so neither session deletes it; the second session reopens
            // what the first one saved when it closed, and the finally block removes the folder.
            var folder = Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var session = StartWithLatest(folder))
                {
                    // One track is marked listened, another is liked, an artist is followed and
                    // the skip amount is set to 35; the reopened session sees four of the five
                    // playlist tracks, one shortlist row, the follow and 35.
                    session.App.MarkPlaylistTrackAsListened(session.App.GetPlaylistArray()[0], true);
                    session.App.LikePlaylistTrack(session.App.GetPlaylistArray()[1], true);
                    session.App.FollowArtist("Ostrander");
                    session.App.SetPlayerButtonSkipAmount(35);
                }

                using (var session = new AppSession(folder))
                {
                    Assert.Equal(4, session.App.GetPlaylistArray().Count);
                    Assert.Single(session.App.GetShortlistArray());
                    Assert.Contains("Ostrander", session.App.GetFollowedArtists());
                    Assert.Equal(35, session.App.GetPlayerButtonSkipAmount());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheStorageMigrationGivesOldPricesTheirStoresCurrency()
        {
            var folder = Path.Combine(Path.GetTempPath(), "sh-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Starting and closing a session leaves a five-track playlist saved in
                // trackhunter.s3db.
                using (StartWithLatest(folder))
                {
                }
                // Prices as the older storage kept them: source and price, no currency.
                using (var connection = new SqliteConnection("URI=file:" + Path.Combine(folder, "trackhunter.s3db")))
                {
                    connection.Open();
                    using (var command = new SqliteCommand("update Playlist set Prices = 'HtmlStore|1.16'", connection))
                    {
                        // All five playlist rows get a price string holding only the store and the
                        // amount.
                        Assert.Equal(5, command.ExecuteNonQuery());
                    }
                    // A track without prices, in a playlist kept without the DateTimeAdded and BPM columns
                    using (var command = new SqliteCommand("update Playlist set Prices = null where ID = (select min(ID) from Playlist); " +
                        "create table OldPlaylist as select ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources from Playlist; " +
                        "drop table Playlist; alter table OldPlaylist rename to Playlist", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                // Opening the folder again runs the migration inside AppSession's constructor;
                // afterwards no migration is required, and all five rows load, one without prices
                // and four with a single HtmlStore price now in GBP.
                using (var session = new AppSession(folder))
                {
                    Assert.False(session.App.StorageMigrationRequired());
                    var playlist = session.App.GetPlaylistArray();
                    Assert.Equal(5, playlist.Count);
                    Assert.Single(playlist, t => t.Prices.Count == 0);
                    Assert.All(playlist.Where(t => t.Prices.Count > 0), t => Assert.Equal("HtmlStore GBP 1.16", t.Prices.Single().Source + " " + t.Prices.Single().Currency + " " + t.Prices.Single().Price));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
