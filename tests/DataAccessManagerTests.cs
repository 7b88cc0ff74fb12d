/*
 * Checks DataAccessManager and its DatabaseManager against a SQLite file made for each test.
 * Tracks saved to the playlist and shortlist load back sorted as asked, and settings and
 * datasource configs saved twice read back as the latest save. Listening history is matched by
 * lower-cased title and artists, saved actions come back until they are consumed, and failed
 * statements, failed commits and a damaged file each give a set result. Dam opens the manager
 * lazily on the test's path, so a test can drop it and get a fresh one; Dispose cleans up only a
 * manager that was opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Mono.Data.Sqlite;
using Xunit;
using Action = APICommon.ActionTracking.Action;

namespace Tests
{
    /// <summary>
    /// Each test gets its own database file; Dispose drops its connection from DatabaseManager's
    /// static map and deletes the file.
    /// </summary>
    public class DataAccessManagerTests : IDisposable
    {
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "dam-test-" + Guid.NewGuid().ToString("N") + ".s3db");
        private DataAccessManager _dam;

        /// <summary>
        /// Created on first use; setting _dam to null makes the next read open a new manager on the
        /// same file.
        /// </summary>
        private DataAccessManager Dam
        {
            get { return _dam ?? (_dam = new DataAccessManager(_dbPath)); }
        }

        public void Dispose()
        {
            if (_dam != null)
            {
                _dam.GetDatabaseManager().Cleanup();
            }
            // File.Delete does nothing when the file was never created.
            File.Delete(_dbPath);
        }

        /// <summary>
        /// Each track has one StoreA price with a format and catalogue number and one source; the
        /// genre 'Deep, Soulful' holds a comma and must come back as one genre.
        /// </summary>
        private static DLL_Track Track(string title, string artist, int bpm, bool listened)
        {
            var track = new DLL_Track(title, artist, "Remixer", "Label", new List<string> { "House", "Deep, Soulful" },
                new DateTime(2020, 1, 2), "http://preview.example/" + title, null, null, "http://cover.example/" + title, listened, null)
            {
                Bpm = bpm
            };
            track.AddPrice(new DLL_TrackPrice("StoreA", "GBP", 1.49) { Format = "mp3", CatNumber = "CAT1" });
            track.AddSource("StoreA", "http://store.example/" + title);
            return track;
        }

        private List<DLL_Track> Load(TrackListType list, string sortKey, string sortOrder, MusicFileTypes? types = null)
        {
            var loaded = new List<DLL_Track>();
            // LoadTrackList hands its tracks to this event rather than returning them; the handler
            // checks the list type and is removed after the call, so later loads do not add to a
            // result that is read as soon as the call returns.
            DataAccessManager.TracksLoadedToTracklistEventHandler handler = (tracks, type) =>
            {
                Assert.Equal(list, type);
                loaded.AddRange(tracks);
            };
            Dam.TracksLoadedToTracklistEvent += handler;
            // A file-type filter is passed only when types is given.
            Assert.True(types == null ? Dam.LoadTrackList(list, sortKey, sortOrder) : Dam.LoadTrackList(list, sortKey, sortOrder, types.Value));
            Dam.TracksLoadedToTracklistEvent -= handler;
            return loaded;
        }

        [Fact]
        public void TrackListsGiveBackTheirTracksInTheAskedOrder()
        {
            Assert.True(Dam.AddTracksToList(new List<DLL_Track> { Track("Alpha", "Artist A", 120, true), Track("Beta", "Artist B", 124, false) }, TrackListType.Playlist));
            Assert.True(Dam.AddTrackToList(Track("Gamma", "Artist C", 128, false), TrackListType.Shortlist));

            // Title descending gives Beta then Alpha, so index 1 is Alpha below; BPM ascending,
            // 120 before 124, gives Alpha then Beta.
            var playlist = Load(TrackListType.Playlist, "Title", "desc");
            Assert.Equal(new[] { "Beta", "Alpha" }, playlist.Select(t => t.Title));
            Assert.Equal(new[] { "Alpha", "Beta" }, Load(TrackListType.Playlist, "BPM", "asc").Select(t => t.Title));

            var alpha = playlist[1];
            Assert.Equal("Artist A", alpha.Artist);
            Assert.Equal(120, alpha.Bpm);
            Assert.True(alpha.Listened);
            Assert.False(playlist[0].Listened);
            Assert.Equal(new[] { "House", "Deep, Soulful" }, alpha.Genres);
            Assert.Equal(new DateTime(2020, 1, 2), alpha.ReleaseDate);
            var price = Assert.Single(alpha.Prices);
            // The price keeps its source, currency, amount, format and catalogue number through
            // the save.
            Assert.Equal(new object[] { "StoreA", "GBP", 1.49, "mp3", "CAT1" }, new object[] { price.Source, price.Currency, price.Price, price.Format, price.CatNumber });
            Assert.Equal("http://store.example/Alpha", alpha.GetSourceForSourceName("StoreA").URL);

            // A null sort key and order still load the list.
            var shortlisted = Assert.Single(Load(TrackListType.Shortlist, null, null));
            Assert.Equal("Gamma", shortlisted.Title);
            Assert.Equal(128, shortlisted.Bpm);

            // A row with NULL in the nullable columns still loads in a list showing one file type
            Assert.Equal(1, Dam.GetDatabaseManager().ExecuteNonQuery("update Playlist set Genres = null, ReleaseDate = null where Title = 'Beta'"));
            Assert.Equal(new[] { "Beta", "Alpha" }, Load(TrackListType.Playlist, "Title", "desc", MusicFileTypes.Standard).Select(t => t.Title));
        }

        [Fact]
        public void ApplicationSettingsRoundTrip()
        {
            var settings = new DLL_Settings { ApplicationInstanceId = "instance-1", ProfileId = 42, CurrencyCode = "EUR", sSortKey = "Artist", AutoSyncActive = true, DefaultFetchTimespan = TimeSpan.FromDays(14) };
            Dam.SaveApplicationSettings(settings);
            // The second save, with ProfileId 43, replaces the first, and the XML comparison
            // checks every serialised field at once.
            settings.ProfileId = 43;
            Dam.SaveApplicationSettings(settings);

            var loaded = Dam.LoadApplicationSettings();

            Assert.Equal(SerializerHelper.SerializeToXml(settings), SerializerHelper.SerializeToXml(loaded));
            Assert.Equal(43, loaded.ProfileId);
            Assert.Equal(TimeSpan.FromDays(14), loaded.DefaultFetchTimespan);
        }

        [Fact]
        public void DatasourceConfigRoundTrips()
        {
            var config = new TrackDatasourceConfig
            {
                Name = "StoreA",
                TaxRate = 20.0,
                LosslessChargeType = LosslessChargeType.@fixed,
                CurrencyDefinitionType = CurrencyDefinitionTypes.CurrencyCodeFromSite,
                AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.mp3, ValidMusicFormat.Mp3, ValidMusicFormat.stems_wav },
                FixedCookies = new List<FixedCookie> { new FixedCookie { Key = "currency", Value = "GBP" } },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//li[@class='track']",
                    Title = new TrackDataItemConfig
                    {
                        Type = "xpath",
                        ElementPath = "./span[@class='title']",
                        PostProcessing = new List<PostProcess> { new PostProcess { Type = "replace", Match = " (Original Mix)", Value = "" } }
                    },
                    PreviewUrl = new TrackDataItemConfig { Type = "xpath", DelayedScrape = new TrackDataItemConfig { Type = "json", ElementPath = "url" } },
                    StopMarkers = new List<TrackDataItemConfig> { new TrackDataItemConfig { StopMatch = "sold out" } }
                }
            };
            // The genre map and the chart URLs are filled after construction, and the second save
            // below adds a further genre.
            config.AvailableGenres.Add("house", "House");
            config.BaseChartURLs.Add("http://store.example/charts/__GenreString__");
            Dam.SaveTrackDatasourceConfig(config);
            config.AvailableGenres.Add("techno", "Techno");
            // The second save, with the techno genre added, replaces the stored config.
            Dam.SaveTrackDatasourceConfig(config);

            var loaded = Dam.LoadTrackDatasourceConfig("StoreA");

            // XmlSerializer reads a list it did not find as empty, so compare with its own round trip.
            var expected = SerializerHelper.DeserializeFromXml<TrackDatasourceConfig>(SerializerHelper.SerializeToXml(config));
            Assert.Equal(SerializerHelper.SerializeToXml(expected), SerializerHelper.SerializeToXml(loaded));
            Assert.Equal("Techno", loaded.AvailableGenres["techno"]);
            // Both mp3 members are kept as separate formats, and all three come back in the saved
            // order.
            Assert.Equal(new[] { ValidMusicFormat.mp3, ValidMusicFormat.Mp3, ValidMusicFormat.stems_wav }, loaded.AvailableFormats.ToArray());
            Assert.Equal("url", loaded.HtmlScrapeConfig.PreviewUrl.DelayedScrape.ElementPath);
            Assert.Equal(" (Original Mix)", Assert.Single(loaded.HtmlScrapeConfig.Title.PostProcessing).Match);
            Assert.Equal("sold out", Assert.Single(loaded.HtmlScrapeConfig.StopMarkers).StopMatch);
            Assert.Equal("GBP", Assert.Single(loaded.FixedCookies).Value);
            // A name that was never saved loads as null.
            Assert.Null(Dam.LoadTrackDatasourceConfig("StoreB"));
        }

        [Fact]
        public void ListenedTrackIsInHistoryUntilRemoved()
        {
            // The title carries ' (Original Mix)' and the artists are joined by ' & '; the history
            // item keeps 'delta' and the two artists lower-cased and split.
            var track = Track("Delta (Original Mix)", "Artist D & Artist E", 125, true);
            Assert.True(Dam.AddTrackToHistory(track));

            // Matching ignores case, and one of the two artists is enough: 'DELTA' by 'artist e'
            // is found.
            Assert.True(Dam.TrackInHistory(Track("DELTA", "artist e", 0, false)));
            var item = Assert.Single(Dam.GetItemsFromHistory());
            Assert.Equal("delta", item.Title);
            Assert.Equal(new[] { "artist d", "artist e" }, item.Artists);
            Assert.Equal(item.Id, Dam.GetTrackHistoryId(track));

            Assert.True(Dam.RemoveTrackFromHistory(track));
            Assert.False(Dam.TrackInHistory(track));
            Assert.Empty(Dam.GetItemsFromHistory());

            // The same title by another artist stays when the track is removed again
            Assert.True(Dam.AddTrackToHistory(Track("Delta", "Artist Z", 125, true)));
            Assert.True(Dam.AddTrackToHistory(track));
            Assert.True(Dam.RemoveTrackFromHistory(track));
            Assert.Equal("artist z", Assert.Single(Dam.GetItemsFromHistory()).Artist);
        }

        [Fact]
        public void FailedStatementsAreReportedAndRunOnce()
        {
            var db = Dam.GetDatabaseManager();
            // Once has a unique column that already holds 1, so a second insert of 1 fails.
            db.ExecuteNonQuery("create table Once (X int unique); create table Runs (X int); insert into Once values (1);");

            Assert.Equal(0, db.ExecuteNonQuery("delete from Runs;"));
            // The batch fails on its second statement and returns -1, yet its first insert stays;
            // a count of 1 shows the batch was not run a second time.
            Assert.Equal(-1, db.ExecuteNonQuery("insert into Runs values (1); insert into Once values (1);"));
            Assert.Equal("1", db.ExecuteScalar("select count(*) from Runs;"));
            // Delete and ClearTable report a missing table as false, while GetDataTable lets the
            // SqliteException through.
            Assert.False(db.Delete("Missing", "X = 1"));
            Assert.False(db.ClearTable("Missing"));
            Assert.Throws<SqliteException>(() => db.GetDataTable("select X from Missing;"));
        }

        [Fact]
        public void FailedCommitIsReportedAndTheNextCommitSaves()
        {
            var db = Dam.GetDatabaseManager();
            // The child's reference is checked only at commit, so the insert accepts the lone
            // child row and the commit rejects it.
            db.ExecuteNonQuery("pragma foreign_keys = on; create table Parent (X int primary key); " +
                "create table Child (X int references Parent (X) deferrable initially deferred);");
            Assert.True(db.StartTransaction());
            db.ExecuteNonQuery("insert into Child values (1);");
            Assert.False(db.CommitTransaction());

            // With its parent inserted in the same transaction, the child commits; after Cleanup
            // the read shows only 2, so the failed row 1 was not kept.
            Assert.True(db.StartTransaction());
            db.ExecuteNonQuery("insert into Parent values (2); insert into Child values (2);");
            Assert.True(db.CommitTransaction());
            db.Cleanup();
            Assert.Equal("2", db.ExecuteScalar("select group_concat(X) from Child;"));
        }

        [Fact]
        public void PreparedStatementRunsAgainAfterCleanup()
        {
            var db = Dam.GetDatabaseManager();
            // After Cleanup the same name can be prepared again, and the statement runs and
            // returns '1'.
            Assert.True(db.PrepareStatement("One", "select 1;"));
            db.Cleanup();

            Assert.True(db.PrepareStatement("One", "select 1;"));
            Assert.Equal("1", db.ExecutePreparedScalar("One", new Dictionary<string, object>()));
        }

        [Fact]
        public void SavedActionsAreReturnedUntilConsumed()
        {
            var date = new DateTime(2021, 5, 6, 7, 8, 9);
            var track = Track("Epsilon", "Artist E", 126, false);
            var history = new List<TrackHistoryItem> { new TrackHistoryItem(7, "epsilon", date) { Artists = { "artist e", "artist f" } } };
            var genreStates = new SerializableDictionary<string, SerializableDictionary<string, bool>> { { "StoreA", new SerializableDictionary<string, bool> { { "House", true } } } };
            // Ten actions of different kinds, a minute apart, each carrying data of the type that
            // matches its kind.
            var saved = new List<Action>
            {
                new ActionAddToShortlist(0, date, ActionStatus.Pending, track),
                new ActionSyncMultiMarkListened(0, date.AddMinutes(1), ActionStatus.Pending, new List<DLL_Track> { track }),
                new ActionAddToStoreCart(0, date.AddMinutes(2), ActionStatus.Pending, new AddToStoreCartData { Store = "StoreA", Tracks = new List<DLL_Track> { track } }),
                new ActionInAppMessageRead(0, date.AddMinutes(3), ActionStatus.Pending, "message-1", "Subscribe"),
                new ActionCustomEvent(0, date.AddMinutes(4), ActionStatus.Pending, CustomEvent.HousekeepingIdle),
                new ActionSyncUpdateFilters(0, date.AddMinutes(5), ActionStatus.Pending, new List<SyncUpdateFiltersAction> { new SyncUpdateFiltersAction { Filter = new DLL_Filter("artist", "exclude", "X", "contains"), Add = true } }),
                new ActionSyncChangeSources(0, date.AddMinutes(6), ActionStatus.Pending, new DatasourceUserSettings { DatasourceSettings = genreStates, SuppressedGenres = genreStates }),
                new ActionSyncAddHistory(0, date.AddMinutes(7), ActionStatus.Pending, history),
                new ActionSyncCustomEvent(0, date.AddMinutes(8), ActionStatus.Pending, "MarkAllListened"),
                new ActionSyncLastFetchTimesChanged(0, date.AddMinutes(9), ActionStatus.Pending, new DatasourceFetchData { LastFetchTimes = new SerializableDictionary<string, DateTime> { { "StoreA", date } } })
            };
            foreach (var action in saved)
            {
                Assert.True(Dam.SaveAction(action) > 0);
            }
            var codes = saved.Select(a => a.Code).ToList();

            // Pending actions with the saved codes come back in saved order, with their dates and
            // data types.
            var loaded = Dam.GetActions(codes, ActionStatus.Pending, 0);

            Assert.Equal(codes, loaded.Select(a => a.Code));
            Assert.Equal(saved.Select(a => a.Date), loaded.Select(a => a.Date));
            Assert.Equal(saved.Select(a => a.Data.GetType()), loaded.Select(a => a.Data.GetType()));
            Assert.Equal("Epsilon", ((DLL_Track)loaded[0].Data).Title);
            Assert.Equal("Subscribe", ((InAppMessageRead)loaded[3].Data).Action);
            // A custom event's data comes back as the event's name.
            Assert.Equal("HousekeepingIdle", loaded[4].Data);
            // History artists come back joined with ', '.
            Assert.Equal("artist e, artist f", ((List<TrackHistoryItem>)loaded[7].Data)[0].Artist);
            Assert.Equal(date, ((DatasourceFetchData)loaded[9].Data).LastFetchTimes["StoreA"]);
            Assert.Equal(CustomEvent.HousekeepingIdle.ToString(), Dam.GetLastCustomEventActionWithName(CustomEvent.HousekeepingIdle).Data);

            // Six of the ten actions are sync actions, and consuming them leaves the other four
            // pending; marking all loaded actions consumed counts all ten, the six already
            // consumed among them.
            Assert.Equal(6, Dam.MarkSyncActionsConsumed());
            Assert.Equal(4, Dam.GetActions(codes, ActionStatus.Pending, 0).Count);
            Assert.Equal(saved.Count, Dam.MarkActionsConsumed(loaded));
            Assert.Empty(Dam.GetActions(codes, ActionStatus.Pending, 0));
        }

        [Fact]
        public void DatabaseFailingItsIntegrityCheckIsNotUsed()
        {
            // The settings are saved and the manager is released before the file is damaged, so
            // nothing holds the file open.
            Dam.SaveApplicationSettings(new DLL_Settings { ProfileId = 42 });
            Dam.GetDatabaseManager().Cleanup();
            _dam = null;
            var bytes = File.ReadAllBytes(_dbPath);
            // The SQLite header stores the page size big-endian at bytes 16 and 17; with a
            // 4096-byte page, the last 4096 bytes are overwritten with 0xFF.
            var pageSize = (bytes[16] << 8) | bytes[17];
            for (var i = bytes.Length - pageSize; i < bytes.Length; i++)
            {
                bytes[i] = 0xFF;
            }
            File.WriteAllBytes(_dbPath, bytes);

            // Loading from the damaged file gives default settings (ProfileId -1), leaves the
            // connection closed and leaves the file as it was.
            var settings = Dam.LoadApplicationSettings();

            Assert.Equal(ConnectionState.Closed, Dam.GetDatabaseManager().DatabaseConnection.State);
            Assert.Equal(-1, settings.ProfileId);
            Assert.Equal(bytes, File.ReadAllBytes(_dbPath));
        }
    }
}
