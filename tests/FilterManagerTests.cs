/*
 * Checks FilterManager against a fresh database in a temp folder per test: filters are added,
 * applied to three fixed tracks in exclude and include modes, written and read back through a
 * second FilterManager on the same DataAccessManager, and watched through the start, progress and
 * finished events. In Exclude mode exclude filters drop tracks; in Include mode include filters
 * keep only matching tracks. Matching ignores case, and "equals" needs the whole field while
 * "contains" needs a part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FilterManager as ApplicationLogic uses it: follows are include filters, skipped artists
    /// and labels are exclude filters, and the filters survive through the database. Each test has
    /// its own database; Dispose drops its connection from DatabaseManager's static map.
    /// </summary>
    public class FilterManagerTests : IDisposable
    {
        private readonly string _folder;
        private readonly DataAccessManager _dataAccessManager;

        /// <summary>
        /// The three tracks differ in artist, remixer, label and genre so each filter below matches
        /// a known subset; two labels share the text "Deep Label".
        /// </summary>
        private static readonly DLL_Track HouseTrack = new DLL_Track("Sunrise", "DJ Alpha", null, "Deep Label", new[] { "Deep House" }, DateTime.Today, null, null);
        private static readonly DLL_Track TechnoTrack = new DLL_Track("Night", "Beta Crew", "DJ Alpha", "Hard Records", new[] { "Techno" }, DateTime.Today, null, null);
        private static readonly DLL_Track TranceTrack = new DLL_Track("Skyline", "Gamma", null, "Deep Label Two", new[] { "Trance" }, DateTime.Today, null, null);

        public FilterManagerTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "FilterManagerTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            _dataAccessManager = new DataAccessManager(Path.Combine(_folder, "trackhunter.s3db"));
        }

        public void Dispose()
        {
            // Cleanup runs before the folder is deleted so the database file is let go first.
            _dataAccessManager.GetDatabaseManager().Cleanup();

            try
            {
                // A delete that fails with IOException is ignored; the folder is left in the temp
                // path and the test still passes.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private static List<DLL_Track> AllTracks()
        {
            // A new list each call, as the filtering calls get lists they could change; the tracks
            // themselves are shared statics.
            return new List<DLL_Track> { HouseTrack, TechnoTrack, TranceTrack };
        }

        [Fact]
        public void ExcludeFiltersDropMatchingTracksAndFollowsKeepOnlyTheirTracks()
        {
            var filterManager = new FilterManager(_dataAccessManager);
            // "deep label" contains-matches both "Deep Label" and "Deep Label Two" despite case,
            // dropping the house and trance tracks.
            filterManager.AddFilter(new DLL_Filter("label", "exclude", "deep label", "contains"), true);
            filterManager.AddFilter(new DLL_Filter("artist", "include", "Beta Crew", "contains"), true);
            filterManager.AddFilter(new DLL_Filter("genre", "include", "trance", "equals"), true);

            // In Exclude mode the two include filters do not drop the techno track, which matches
            // neither of them.
            var excluded = filterManager.FilterTracks(AllTracks(), FilterMode.Exclude, false);
            Assert.Equal(new List<DLL_Track> { TechnoTrack }, excluded);

            filterManager.RemoveFilters(new List<DLL_Filter> { new DLL_Filter("label", "exclude", "deep label", "contains") }, true);
            // Include mode keeps a track matching any include filter: the techno track by artist,
            // the trance track by genre "trance" equal to "Trance" ignoring case.
            var followed = filterManager.FilterTracks(AllTracks(), FilterMode.Include, false);
            Assert.Equal(new List<DLL_Track> { TechnoTrack, TranceTrack }, followed);

            // "equals" compares the whole field, "contains" a part of it
            Assert.False(filterManager.TrackPassesThroughFilter(HouseTrack, new DLL_Filter("genre", "include", "House", "equals")));
            Assert.True(filterManager.TrackPassesThroughFilter(HouseTrack, new DLL_Filter("genre", "include", "House", "contains")));
            // The techno track's remixer contains "alpha", so an exclude filter on remixer stops
            // it.
            Assert.False(filterManager.TrackPassesThroughFilter(TechnoTrack, new DLL_Filter("remixer", "exclude", "alpha", "contains")));
        }

        [Fact]
        public void FiltersArePersistedReloadedUpdatedAndNotDuplicated()
        {
            var filterManager = new FilterManager(_dataAccessManager);
            var follow = new DLL_Filter("artist", "include", "DJ Alpha", "contains");
            filterManager.AddFilter(follow, true);
            // The same follow in lower case counts as the filter already there, so only one artist
            // filter is kept.
            filterManager.AddFilter(new DLL_Filter("artist", "include", "dj alpha", "contains"), true);
            filterManager.AddFilters(new List<DLL_Filter> { new DLL_Filter("label", "exclude", "Hard Records", "contains") }, false);
            // Persist writes the filters so a new FilterManager on the same database sees them,
            // whatever flag each was added with.
            filterManager.Persist();

            var reloaded = new FilterManager(_dataAccessManager);
            // Two filters: the one artist follow and the label exclude.
            Assert.Equal(2, reloaded.GetFilters().Count);
            Assert.True(reloaded.HasIncludeFilters());
            Assert.True(reloaded.FilterExists(follow));
            Assert.Single(reloaded.GetFiltersByKey("artist"));

            reloaded.UpdateFilters(new List<DLL_Filter> { new DLL_Filter("artist", "exclude", "DJ Alpha", "contains") }, true);
            // The first manager sees the change made through the second only after ReloadFilters,
            // which reads the database again.
            filterManager.ReloadFilters();
            Assert.False(filterManager.HasIncludeFilters());
            Assert.Empty(filterManager.GetFiltersByKey("artist"));

            // RemoveFilters(true) clears every filter, and a fresh manager on the database finds
            // none.
            filterManager.RemoveFilters(true);
            Assert.Empty(new FilterManager(_dataAccessManager).GetFilters());
        }

        [Fact]
        public void FilteringRaisesStartProgressAndFinishedUnlessSuppressed()
        {
            var filterManager = new FilterManager(_dataAccessManager);
            var raised = new List<string>();
            filterManager.FilterStartEvent += () => raised.Add("start");
            filterManager.FilterProgressEvent += progress => raised.Add(progress.ToString());
            filterManager.FilterFinishedEvent += () => raised.Add("finished");

            // With true as the last argument no event is raised at all.
            filterManager.FilterTracks(AllTracks(), FilterMode.Exclude, true);
            Assert.Empty(raised);

            filterManager.FilterTracks(AllTracks(), FilterMode.Exclude, false);
            // Progress is a whole percentage after each of the three tracks: 1/3 gives 33, 2/3
            // gives 66, 3/3 gives 100.
            Assert.Equal(new List<string> { "start", "33", "66", "100", "finished" }, raised);
        }
    }
}
