/*
 * Builds the main window's track-job and Lists menus and the right-click menus of the playlist and
 * shortlist, and each entry hands its work to _applicationLogic. BuildTrackJobMenus inserts the
 * track-job items above the exit item and adds a Lists menu after Tracks. It also attaches context
 * menus and subscribes to filter and price-recheck progress. Menus made by DropDownMenu are
 * refilled on every opening, so counts, followed names and check marks reflect the state at that
 * moment. Sort and view changes go through ReloadTrackLists, which empties both list views before
 * reloading. Adding filters, clearing listened tracks and rechecking prices rebuild the window's
 * lists after the logic call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.ShoppingCartLogic;
using SoundHound.Dialogs;

namespace SoundHound
{
    /// <summary>
    /// The track jobs of the window: the first-run set-up and the settings, filters and follows,
    /// search, charts, the playlist's statistics and removal, listened marks, sorting and views,
    /// prices and carts, and preloads. Each menu item calls ApplicationLogic and the window shows
    /// what its events bring back.
    /// </summary>
    public partial class MainGUI
    {
        /// <summary>
        /// Pairs of shown text and the key passed to SortTracklistsBy; the key, not the text, is
        /// compared with GetCurrentTracklistSortKey, so "Label" is checked when the current key is
        /// "PublishingLabel".
        /// </summary>
        private static readonly KeyValuePair<String, String>[] SortKeys =
        {
            new KeyValuePair<String, String>("Artist", "Artist"),
            new KeyValuePair<String, String>("Title", "Title"),
            new KeyValuePair<String, String>("Remixer", "Remixer"),
            new KeyValuePair<String, String>("Label", "PublishingLabel"),
            new KeyValuePair<String, String>("Release date", "ReleaseDate"),
            new KeyValuePair<String, String>("BPM", "BPM"),
            new KeyValuePair<String, String>("Date added", "DateTimeAdded")
        };

        /// <summary>
        /// Every call inserts another set of track-job items, another Lists menu and another
        /// RecheckPricesProgressEvent handler.
        /// </summary>
        partial void BuildTrackJobMenus()
        {
            var trackJobItems = new ToolStripItem[]
            {
                NewMenuItem("Get latest of the &followed", (s, e) => _applicationLogic.GetLatestFollowedTracks()),
                DropDownMenu("P&opular tracks", FillPopularTracksMenu),
                DropDownMenu("&DJ charts", FillDJChartsMenu),
                new ToolStripSeparator(),
                NewMenuItem("&Search...", SearchMenuItemClick),
                DropDownMenu("More by a shortlisted &artist", menu => FillMoreByMenu(menu, _applicationLogic.GetMoreByArtistOptions(), _applicationLogic.GetMoreByArtist)),
                DropDownMenu("More by a shortlisted &label", menu => FillMoreByMenu(menu, _applicationLogic.GetMoreByPublishingLabelOptions(), _applicationLogic.GetMoreByPublishingLabel)),
                new ToolStripSeparator(),
                NewMenuItem("Recheck the shortlist's p&rices", (s, e) => _applicationLogic.RecheckPrices()),
                DropDownMenu("View a store's car&t", FillViewCartMenu),
                new ToolStripSeparator(),
                NewMenuItem("Preload the playlist", (s, e) => _applicationLogic.PreloadTracks(TrackListType.Playlist)),
                NewMenuItem("Preload the shortlist", (s, e) => _applicationLogic.PreloadTracks(TrackListType.Shortlist)),
                NewMenuItem("Clear the playlist's preloads", (s, e) => _applicationLogic.ClearPlaylistPreloads()),
                NewMenuItem("Clear the shortlist's preloads", (s, e) => _applicationLogic.ClearShortlistPreloads()),
                NewMenuItem("Clear all preloads", (s, e) => _applicationLogic.ClearAllPreloads()),
                new ToolStripSeparator(),
                NewMenuItem("F&ilters...", FiltersMenuItemClick),
                NewMenuItem("S&ettings...", (s, e) => { using (var dialog = new SettingsDialog(_applicationLogic)) dialog.ShowDialog(this); }),
                NewMenuItem("Set-&up...", (s, e) => ShowSetUpDialog())
            };
            // Subtracting one places the block above the item just before Exit, so that item stays
            // next to Exit; with Exit at index 5 the items go in from index 4. Exit must be at
            // index 1 or more, or Insert gets a negative index and throws.
            var exitIndex = tracksMenuItem.DropDownItems.IndexOf(exitMenuItem) - 1;
            for (var i = 0; i < trackJobItems.Length; i++)
            {
                // Adding i puts each item right after the one inserted before it, keeping the
                // array's order.
                tracksMenuItem.DropDownItems.Insert(exitIndex + i, trackJobItems[i]);
            }

            // the lists change without a preloads event, so the preload item's state is read on opening
            tracksMenuItem.DropDownOpening += (s, e) => UpdatePreloadMenuItemStatus();

            // Each remove-by entry lists a value with its playlist count; choosing one passes only
            // the value to the matching removal method.
            var listsMenuItem = new ToolStripMenuItem("&Lists");
            listsMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                DropDownMenu("&Remove from the playlist by source", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistSourcesCounts(), _applicationLogic.RemoveTracksFromPlaylistBySource)),
                DropDownMenu("Remove from the playlist by release &date", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistDateCounts(), _applicationLogic.RemoveTracksFromPlaylistByAge)),
                DropDownMenu("Remove from the playlist by &BPM", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistBpmCounts(), _applicationLogic.RemoveTracksFromPlaylistByBpm)),
                DropDownMenu("Remove from the playlist by &genre", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistGenreCounts(), _applicationLogic.RemoveTracksFromPlaylistByGenre)),
                DropDownMenu("Remove from the playlist by &label", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistLabelCounts(), _applicationLogic.RemoveTracksFromPlaylistByLabel)),
                DropDownMenu("Remove from the playlist by &artist", menu => FillRemoveByMenu(menu, _applicationLogic.GetPlaylistArtistCounts(), _applicationLogic.RemoveTracksFromPlaylistByArtist)),
                new ToolStripSeparator(),
                NewMenuItem("&Mark the playlist listened", (s, e) => _applicationLogic.MarkAllPlaylistListened(true)),
                NewMenuItem("Clear the &listened tracks", ClearListenedMenuItemClick),
                NewMenuItem("Clear the &playlist", (s, e) => _applicationLogic.ClearPlaylist()),
                NewMenuItem("Clear the &shortlist", (s, e) => _applicationLogic.ClearShortlist()),
                new ToolStripSeparator(),
                DropDownMenu("S&ort by", FillSortByMenu),
                DropDownMenu("So&rt order", FillSortOrderMenu),
                DropDownMenu("S&how", FillShowMenu)
            });
            // Inserting at the Tracks index plus one puts Lists immediately to its right, which
            // needs tracksMenuItem to be in menuStrip.Items.
            menuStrip.Items.Insert(menuStrip.Items.IndexOf(tracksMenuItem) + 1, listsMenuItem);

            // Each list view gets an empty strip whose items are built in Opening from the current
            // selection.
            playlistListView.ContextMenuStrip = new ContextMenuStrip();
            // The list type decides which actions the menu offers.
            playlistListView.ContextMenuStrip.Opening += (s, e) => FillTrackContextMenu(playlistListView, TrackListType.Playlist, e);
            shortlistListView.ContextMenuStrip = new ContextMenuStrip();
            shortlistListView.ContextMenuStrip.Opening += (s, e) => FillTrackContextMenu(shortlistListView, TrackListType.Shortlist, e);

            // The three callbacks set the job label, report progress through UpdateProgressBar and
            // clear the label; ApplicationLogic decides when each is called.
            _applicationLogic.BindGUIFilterHandlers(
                () => SetJobLabel("Filtering.."),
                UpdateProgressBar,
                () => SetJobLabel(""));
            _applicationLogic.RecheckPricesProgressEvent += ShowRecheckedPrices;
            // Removing the handler on close stops later recheck events from rebuilding the
            // shortlist of a closed window.
            FormClosed += (s, e) => _applicationLogic.RecheckPricesProgressEvent -= ShowRecheckedPrices;
        }

        /// <summary>
        /// The first run asks for the stores, genres, quality and first fetch.
        /// </summary>
        private void ShowSetUpDialogOnFirstRun()
        {
            // The dialog opens only when HasApplicationRunBefore returns false.
            if (!_applicationLogic.HasApplicationRunBefore())
                ShowSetUpDialog();
        }

        private void ShowSetUpDialog()
        {
            // The dialog's result is not read here; it is given _applicationLogic itself.
            using (var dialog = new SetUpDialog(_applicationLogic))
            {
                dialog.ShowDialog(this);
            }
        }

        #region Track jobs menu

        private void SearchMenuItemClick(object sender, EventArgs e)
        {
            using (var dialog = new SearchDialog())
            {
                // Only an OK result starts a search; cancelling or closing the dialog does
                // nothing.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _applicationLogic.SearchForTracks(dialog.GetSearchCriteria());
            }
        }

        /// <summary>
        /// Adding a filter from the dialog may take tracks off the playlist.
        /// </summary>
        private void FiltersMenuItemClick(object sender, EventArgs e)
        {
            using (var dialog = new FiltersDialog(_applicationLogic))
            {
                dialog.ShowDialog(this);
            }
            // The rebuild runs whatever the dialog returned, since its result is not checked.
            RebuildGUIPlaylist();
        }

        private void FillPopularTracksMenu(ToolStripMenuItem menu)
        {
            // Genres are read from every available datasource each time the menu opens.
            foreach (var genre in AllGenres())
            {
                var genreName = genre;
                // Each click asks for one genre's popular tracks, passed as a one-item list.
                menu.DropDownItems.Add(MenuText(genreName), null, (s, e) => _applicationLogic.GetPopularTracks(new List<String> { genreName }));
            }
        }

        private void FillDJChartsMenu(ToolStripMenuItem menu)
        {
            // The pair's Key is the shown text and its Value is the id passed to
            // GetTracksFromChart.
            foreach (KeyValuePair<String, String> chart in _applicationLogic.GetDJChartOptions(AllGenres()))
            {
                var djId = chart.Value;
                menu.DropDownItems.Add(MenuText(chart.Key), null, (s, e) => _applicationLogic.GetTracksFromChart(djId));
            }
        }

        private List<String> AllGenres()
        {
            // The Keys of GetAvailableDatasourceNames are the datasource names the genres are
            // asked for.
            return _applicationLogic.GetAvailableGenresForSpecifiedDatasources(_applicationLogic.GetAvailableDatasourceNames().Keys.ToList());
        }

        /// <summary>
        /// Shared by the artist and label menus: each option shows its Name and Count, and a click
        /// passes the Name alone, so "A &amp; B" with Count 3 shows "A &amp; B (3)" and calls
        /// getMoreBy("A &amp; B").
        /// </summary>
        private static void FillMoreByMenu(ToolStripMenuItem menu, List<APICommon.ActionTracking.UserShortlistedTrackActionData> options, Action<String> getMoreBy)
        {
            foreach (var option in options)
            {
                var name = option.Name;
                menu.DropDownItems.Add(MenuText(name + " (" + option.Count + ")"), null, (s, e) => getMoreBy(name));
            }
        }

        private void FillViewCartMenu(ToolStripMenuItem menu)
        {
            // Only stores whose CanPurchase is true are listed; with none, DropDownMenu shows its
            // "(none)" placeholder.
            foreach (var datasource in _applicationLogic.GetAllDatasources().Where(datasource => datasource.CanPurchase()))
            {
                var store = datasource;
                menu.DropDownItems.Add(store.GetLabel(), null, (s, e) => OpenUrlInBrowser(store.GetViewCartURL()));
            }
        }

        #endregion

        #region Lists menu

        /// <summary>
        /// An entry reads as the key and its count, e.g. "House (12)", and a click calls
        /// removeBy("House") without the count.
        /// </summary>
        private static void FillRemoveByMenu(ToolStripMenuItem menu, List<KeyValuePair<String, int>> counts, Action<String> removeBy)
        {
            foreach (var count in counts)
            {
                var key = count.Key;
                menu.DropDownItems.Add(MenuText(key + " (" + count.Value + ")"), null, (s, e) => removeBy(key));
            }
        }

        private void ClearListenedMenuItemClick(object sender, EventArgs e)
        {
            // The playlist is rebuilt only when ClearListenedPlaylistTracks returns true; false
            // leaves the list view untouched.
            if (_applicationLogic.ClearListenedPlaylistTracks())
                RebuildGUIPlaylist();
        }

        private void FillSortByMenu(ToolStripMenuItem menu)
        {
            foreach (var sortKey in SortKeys)
            {
                var key = sortKey.Value;
                // Add with text returns a ToolStripMenuItem, so the cast holds; the sort runs
                // through ReloadTrackLists, so a busy job blocks it.
                var item = (ToolStripMenuItem)menu.DropDownItems.Add(sortKey.Key, null, (s, e) => ReloadTrackLists(() => _applicationLogic.SortTracklistsBy(key)));
                // The check is worked out at each opening, so it follows the current key even when
                // a sort was set elsewhere.
                item.Checked = key == _applicationLogic.GetCurrentTracklistSortKey();
            }
        }

        private void FillSortOrderMenu(ToolStripMenuItem menu)
        {
            // "asc" and "desc" are the values sent to SortTracklistsByOrder and compared with
            // GetCurrentTracklistSortOrder; only the shown text differs.
            foreach (var order in new[] { "asc", "desc" })
            {
                var sortOrder = order;
                var item = (ToolStripMenuItem)menu.DropDownItems.Add(order == "asc" ? "Ascending" : "Descending", null,
                    (s, e) => ReloadTrackLists(() => _applicationLogic.SortTracklistsByOrder(sortOrder)));
                item.Checked = order == _applicationLogic.GetCurrentTracklistSortOrder();
            }
        }

        private void FillShowMenu(ToolStripMenuItem menu)
        {
            // Read once per opening to check the one entry that matches; "All files" reloads
            // everything through LoadTrackListData, the others load a view of one file type.
            var showing = _applicationLogic.GetMusicFileTypesBeingDisplayed();
            ((ToolStripMenuItem)menu.DropDownItems.Add("All files", null, (s, e) => ReloadTrackLists(_applicationLogic.LoadTrackListData))).Checked = showing == MusicFileTypes.All;
            ((ToolStripMenuItem)menu.DropDownItems.Add("Standard files", null,
                (s, e) => ReloadTrackLists(() => _applicationLogic.LoadViewOfTrackListData(MusicFileTypes.Standard)))).Checked = showing == MusicFileTypes.Standard;
            ((ToolStripMenuItem)menu.DropDownItems.Add("Stem files", null,
                (s, e) => ReloadTrackLists(() => _applicationLogic.LoadViewOfTrackListData(MusicFileTypes.Stem)))).Checked = showing == MusicFileTypes.Stem;
        }

        /// <summary>
        /// A reload fills the lists again through ApplicationLogic's events, so the window's lists
        /// are emptied first; a busy ApplicationLogic says so and loads nothing.
        /// </summary>
        private void ReloadTrackLists(Action reload)
        {
            // Checking before clearing leaves both lists as they are while a job runs.
            if (BackgroundJobManager.IsProcessing(true))
                return;

            ClearPlaylistGUI();
            ClearShortlistGUI();
            reload();
        }

        #endregion

        #region Track list context menus

        private void FillTrackContextMenu(ListView listView, TrackListType list, System.ComponentModel.CancelEventArgs e)
        {
            var menu = (ContextMenuStrip)listView.ContextMenuStrip;
            // Items are cleared at each opening so entries from an earlier selection do not pile
            // up.
            menu.Items.Clear();

            // Each row's Tag holds its DLL_Track; the tracks are collected in SelectedItems order.
            var tracks = listView.SelectedItems.Cast<ListViewItem>().Select(item => (DLL_Track)item.Tag).ToList();
            if (tracks.Count == 0)
            {
                // With nothing selected the opening is cancelled, so no menu shows.
                e.Cancel = true;
                return;
            }
            // Follow, filter, more-by and link entries use only this first track; the list actions
            // use every selected track.
            var track = tracks[0];

            if (list == TrackListType.Playlist)
            {
                // Liking and marking listened call once per track, while marking not listened and
                // removal pass the whole list in one call.
                menu.Items.Add("Add to the shortlist", null, (s, a) => tracks.ForEach(t => _applicationLogic.LikePlaylistTrack(t, true)));
                menu.Items.Add("Mark listened", null, (s, a) => tracks.ForEach(t => _applicationLogic.MarkPlaylistTrackAsListened(t, true)));
                menu.Items.Add("Mark not listened", null, (s, a) => _applicationLogic.MarkPlaylistTracksAsNotListened(tracks, true));
                menu.Items.Add("Remove from the playlist", null, (s, a) => _applicationLogic.RemoveTracksFromPlaylist(tracks, true, true));
                // The filter is built with "exclude" and "contains" on the track's artist;
                // FilterPlaylist applies it and then rebuilds the playlist.
                menu.Items.Add("Filter out the artist", null,
                    (s, a) => FilterPlaylist(new DLL_Filter("artist", "exclude", track.Artist, "contains")));
                menu.Items.Add("Filter out the label", null,
                    (s, a) => FilterPlaylist(new DLL_Filter("label", "exclude", track.PublishingLabel, "contains")));
            }
            else
            {
                menu.Items.Add("Remove from the shortlist", null, (s, a) => _applicationLogic.RemoveTracksFromShortlist(tracks, true, true));
                // The submenu lists purchasable stores, each adding all selected tracks to that
                // store's cart.
                var addToCart = new ToolStripMenuItem("Add to a store's cart");
                foreach (var datasource in _applicationLogic.GetAllDatasources().Where(datasource => datasource.CanPurchase()))
                {
                    var store = datasource;
                    addToCart.DropDownItems.Add(store.GetLabel(), null, (s, a) => AddToCart(store, tracks));
                }
                // Disabled when no store can purchase, so an empty submenu cannot open.
                addToCart.Enabled = addToCart.DropDownItems.Count > 0;
                menu.Items.Add(addToCart);
                menu.Items.Add("Recheck prices", null, (s, a) => _applicationLogic.RecheckPrices(tracks));
            }

            // Offered for both lists, after the list-specific entries.
            menu.Items.Add("Clear preloads", null, (s, a) => _applicationLogic.ClearPreloads(tracks));
            menu.Items.Add(new ToolStripSeparator());

            // Follow or Unfollow is chosen by whether the artist is followed when the menu opens;
            // the artist entries have no empty check, unlike the label ones below.
            if (_applicationLogic.GetFollowedArtists().Contains(track.Artist))
                menu.Items.Add(MenuText("Unfollow " + track.Artist), null, (s, a) => _applicationLogic.UnFollowArtist(track.Artist));
            else
                menu.Items.Add(MenuText("Follow " + track.Artist), null, (s, a) => _applicationLogic.FollowArtist(track.Artist));
            // A missing or empty label gives no follow entry for it.
            if (!String.IsNullOrEmpty(track.PublishingLabel))
            {
                if (_applicationLogic.GetFollowedPublishingLabels().Contains(track.PublishingLabel))
                    menu.Items.Add(MenuText("Unfollow " + track.PublishingLabel), null, (s, a) => _applicationLogic.UnFollowPublishingLabel(track.PublishingLabel));
                else
                    menu.Items.Add(MenuText("Follow " + track.PublishingLabel), null, (s, a) => _applicationLogic.FollowPublishingLabel(track.PublishingLabel));
            }
            menu.Items.Add(MenuText("Get more by " + track.Artist), null, (s, a) => _applicationLogic.GetMoreByArtist(track.Artist));
            if (!String.IsNullOrEmpty(track.PublishingLabel))
                menu.Items.Add(MenuText("Get more on " + track.PublishingLabel), null, (s, a) => _applicationLogic.GetMoreByPublishingLabel(track.PublishingLabel));

            var seeItOn = new ToolStripMenuItem("See it on");
            // One entry per source of the track, named by its Source; BuildSeeItOnURL makes the
            // address.
            foreach (var source in track.Sources)
            {
                var trackSource = source;
                seeItOn.DropDownItems.Add(trackSource.Source, null, (s, a) => OpenUrlInBrowser(_applicationLogic.BuildSeeItOnURL(trackSource)));
            }
            // Disabled when the track has no sources.
            seeItOn.Enabled = seeItOn.DropDownItems.Count > 0;
            var findItOn = new ToolStripMenuItem("Find it on");
            // Custom links build their address from the first selected track.
            foreach (var link in _applicationLogic.GetCustomFindItOnLinks())
            {
                var findItOnLink = link;
                findItOn.DropDownItems.Add(findItOnLink.Name, null, (s, a) => OpenUrlInBrowser(findItOnLink.BuildURL(track)));
            }
            // Disabled when no custom links are set.
            findItOn.Enabled = findItOn.DropDownItems.Count > 0;
            menu.Items.Add(seeItOn);
            menu.Items.Add(findItOn);
        }

        private void FilterPlaylist(DLL_Filter filter)
        {
            // The filter is added and applied first, so the rebuild shows the playlist without the
            // filtered tracks.
            _applicationLogic.AddFilterAndFilterPlaylist(filter);
            RebuildGUIPlaylist();
        }

        private void AddToCart(TrackDatasource store, List<DLL_Track> tracks)
        {
            var urls = ShoppingCartHelper.GetAddTracksToCartURLs(store, tracks);
            // An empty list means no selected track has a price at this store, so a message names
            // the store and nothing opens.
            if (urls.Count == 0)
            {
                GUIHelper.ShowMessage("Add to cart", "None of these tracks has a price at " + store.GetLabel() + ".", MessageType.Information, MessageButtons.OK);
                return;
            }

            // Every URL opens in the browser, one after another.
            urls.ForEach(OpenUrlInBrowser);
        }

        #endregion

        /// <summary>
        /// The cheapest prices change as a recheck goes on.
        /// </summary>
        private void ShowRecheckedPrices(int progress, JobActionResult actionResult)
        {
            // The progress and result are not used; the whole shortlist is rebuilt on each
            // progress event.
            RebuildGUIShortlist();
        }

        private static ToolStripMenuItem NewMenuItem(String text, EventHandler click)
        {
            // A plain item whose click runs the given handler.
            var item = new ToolStripMenuItem(text);
            item.Click += click;
            return item;
        }

        /// <summary>
        /// A menu whose entries are made each time it opens.
        /// </summary>
        private static ToolStripMenuItem DropDownMenu(String text, Action<ToolStripMenuItem> fill)
        {
            var item = new ToolStripMenuItem(text);
            // Without any item the entry has no drop-down to open, so a disabled "(none)"
            // placeholder stands in before the first fill.
            item.DropDownItems.Add(new ToolStripMenuItem("(none)") { Enabled = false });
            item.DropDownOpening += (s, e) =>
            {
                // Clearing before filling keeps entries from piling up across openings.
                item.DropDownItems.Clear();
                fill(item);
                // When fill adds nothing, the placeholder goes back so the menu still opens and
                // shows it is empty.
                if (item.DropDownItems.Count == 0)
                    item.DropDownItems.Add(new ToolStripMenuItem("(none)") { Enabled = false });
            };
            return item;
        }

        /// <summary>
        /// A menu's text made from track data: a menu takes an ampersand as a mnemonic, so it is doubled.
        /// </summary>
        private static String MenuText(String text)
        {
            // "Drum & Bass" becomes "Drum && Bass", which the menu shows as "Drum & Bass".
            return text.Replace("&", "&&");
        }
    }
}
