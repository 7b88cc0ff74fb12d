/*
 * Turns the user's clicks, menu choices and hot keys into ApplicationLogic calls, and turns
 * ApplicationLogic's events back into changes to the two list views, the tab headings, the player
 * buttons, the job frame and the status bar. Each list row keeps its DLL_Track in Tag, and rows
 * are found again through SameTrack, so the window never keeps its own copy of the lists: counts,
 * the active list and the playing track are reread from ApplicationLogic on every refresh.
 * Handlers that can be reached from another thread first test InvokeRequired and rerun themselves
 * on the UI thread. Events are bound in the constructor, track data is loaded once the window is
 * shown, and every binding is removed when closing is allowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace SoundHound
{
    /// <summary>
    /// The window's work: it creates ApplicationLogic with the program's player, environment and
    /// converter, shows the two track lists and the job frame, and hands the user's actions to
    /// ApplicationLogic. ApplicationLogic's events come from any thread, so each handler hands
    /// itself to the UI thread with Invoke through its callback delegate.
    /// </summary>
    public partial class MainGUI
    {
        /// <summary>
        /// The window's keyboard shortcuts; system-wide hot keys need Windows.
        /// </summary>
        private static readonly Dictionary<HotKeys, KeyValuePair<KeyModifier, Keys>> HotKeyBindings =
            new Dictionary<HotKeys, KeyValuePair<KeyModifier, Keys>>
            {
                { HotKeys.Previous, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control, Keys.Left) },
                { HotKeys.Next, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control, Keys.Right) },
                { HotKeys.NextArtist, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control | KeyModifier.Shift, Keys.Right) },
                { HotKeys.Skip, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control, Keys.Up) },
                { HotKeys.AddToShortlist, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control, Keys.D) },
                { HotKeys.ToggleFastListen, new KeyValuePair<KeyModifier, Keys>(KeyModifier.Control, Keys.F) }
            };

        /// <summary>
        /// Holds all track, player and account state; the window reads counts, the active list and
        /// playing tracks from it each time it redraws rather than caching them.
        /// </summary>
        private readonly ApplicationLogic _applicationLogic;
        /// <summary>
        /// Kept as a field so the closing handler can unload media after ApplicationLogic agrees to
        /// close.
        /// </summary>
        private readonly WMPMediaPlayer _mediaPlayer;
        /// <summary>
        /// Set and cleared only by the two poll handlers after they have moved to the UI thread;
        /// while true, the auto-sync button shows "Syncing" whatever IsAutoSyncActive returns.
        /// </summary>
        private bool _autoSyncPollInProgress;

        /// <summary>
        /// The debug flag is handed to ApplicationLogic unchanged; the window itself does nothing
        /// else with it.
        /// </summary>
        public MainGUI(bool debug)
        {
            InitializeComponent();
            // The handle exists from here on, so events raised on other threads before the window
            // shows are marshalled rather than run on their own thread.
            CreateHandle();
            GUIHelper.BindToGUI(this);

            // The player must exist before ApplicationLogic, which takes it in its constructor.
            _mediaPlayer = new WMPMediaPlayer();
            // ApplicationLoadHandler is the only channel for messages raised during this
            // construction, because the events below are not bound yet; those messages go to the
            // splash screen.
            _applicationLogic = new ApplicationLogic(ApplicationLoadHandler, new EnvironmentSettings(), _mediaPlayer, new AudioConverter(), debug);
            // Set only after ApplicationLogic exists, since the handler is one of its members.
            _mediaPlayer.SetErrorHandler(_applicationLogic.MediaPlayerErrorHandler);

            // Binding happens before the window is shown, so events raised by the loading started
            // in MainGUIShown already reach their handlers.
            BindApplicationLogicEvents();
            BuildTrackJobMenus();
            BuildAccountJobMenus();

            // With a maximum of 100, progress values are read as percentages; UpdateProgressBar
            // clamps anything outside 0 to 100.
            SetProgressBarMaximum(100);
            // These calls give the window a consistent first state from ApplicationLogic before
            // any event arrives; each of them refreshes again later when the matching event fires.
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            UpdateAccountConnectionLabels();
            UpdateAutoSyncImageButtonState();
            UpdateAutoSyncLocalChangesImageBox(_applicationLogic.AutoSyncLocalChangesExist());
            UpdatePreloadMenuItemStatus();
            // True marks this as the first load of the unread count; later refreshes come from
            // HandleAutoSyncPollFinishedEvent with false.
            ReportMessagesToRead(true, _applicationLogic.GetUnreadChatMessagesCount());
        }

        /// <summary>
        /// The menus and dialogs of the track jobs (MainGUI.TrackJobs.cs).
        /// </summary>
        partial void BuildTrackJobMenus();

        /// <summary>
        /// The menus and dialogs of the account and program jobs (MainGUI.AccountJobs.cs).
        /// </summary>
        partial void BuildAccountJobMenus();

        /// <summary>
        /// ApplicationLogic raises these from any thread; each handler marshals itself.
        /// </summary>
        private void BindApplicationLogicEvents()
        {
            // Any handler added here must be removed in UnbindApplicationLogicEvents as well,
            // otherwise it stays attached after the window closes.
            _applicationLogic.TracksAddedToPlaylistEvent += AddTracksToPlaylist;
            _applicationLogic.TrackLikedEvent += UpdateGUIForTrackLiked;
            _applicationLogic.TrackRemovedFromPlaylistEvent += UpdateGUIForPlaylistTrackRemoved;
            _applicationLogic.TracksRemovedFromPlaylistEvent += UpdateGUIForPlaylistTracksRemoved;
            _applicationLogic.TrackRemovedFromShortlistEvent += UpdateGUIForShortlistTrackRemoved;
            _applicationLogic.TrackUpdatedEvent += ApplicationControllerTrackUpdatedEvent;
            _applicationLogic.TrackListClearedEvent += ApplicationControllerTrackListClearedEvent;
            _applicationLogic.PlaylistChangedEvent += HandleApplicationControllerPlaylistChangedEvent;
            _applicationLogic.PreloadsChangedEvent += ApplicationControllerPreloadsChangedEvent;
            _applicationLogic.UpdatePlaylistUIEvent += UpdatePlaylistGUI;
            _applicationLogic.UpdateShortlistUIEvent += UpdateShortlistGUI;
            _applicationLogic.RedrawPlaylistUIEvent += RebuildGUIPlaylist;
            _applicationLogic.ShowMessageEvent += HandleGUIMessage;
            _applicationLogic.ShowNotificationMessageEvent += HandleGUINotificationMessage;
            _applicationLogic.OpenWebDialogEvent += HandleOpenDialogEvent;
            _applicationLogic.AccountConnectionStateChanged += UpdateAccountConnectionLabels;
            _applicationLogic.PlayNextTrackEvent += PlayNextTrack;
            _applicationLogic.JobFrameUpdateEvent += HandleJobFrameUpdate;
            _applicationLogic.TrackUpdateProgressEvent += UpdateJobProgress;
            // Three different jobs report through the same handler, so whichever job reported last
            // sets the bar's value and colour.
            _applicationLogic.RecheckPricesProgressEvent += UpdateJobProgress;
            _applicationLogic.CleanupProgressEvent += UpdateJobProgress;
            _applicationLogic.SearchTracksProgressEvent += HandleSearchTracksProgress;
            _applicationLogic.PreloadProgressEvent += HandlePreloadProgress;
            _applicationLogic.DownloadProgressEvent += UpdateProgressBar;
            // These four are static events bound on the type, not on the instance, so they hold a
            // reference to this window until they are removed.
            ApplicationLogic.UpdateJobLabelEvent += SetJobLabel;
            ApplicationLogic.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            ApplicationLogic.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            ApplicationLogic.AutoSyncLocalQueueChanged += HandleAutoSyncLocalQueueChanged;
        }

        /// <summary>
        /// A closed window hears nothing more, as ApplicationLogic stays bound to static events.
        /// </summary>
        private void UnbindApplicationLogicEvents()
        {
            // Mirrors BindApplicationLogicEvents one for one; it runs only from MainGUIFormClosing
            // once closing has been allowed.
            _applicationLogic.TracksAddedToPlaylistEvent -= AddTracksToPlaylist;
            _applicationLogic.TrackLikedEvent -= UpdateGUIForTrackLiked;
            _applicationLogic.TrackRemovedFromPlaylistEvent -= UpdateGUIForPlaylistTrackRemoved;
            _applicationLogic.TracksRemovedFromPlaylistEvent -= UpdateGUIForPlaylistTracksRemoved;
            _applicationLogic.TrackRemovedFromShortlistEvent -= UpdateGUIForShortlistTrackRemoved;
            _applicationLogic.TrackUpdatedEvent -= ApplicationControllerTrackUpdatedEvent;
            _applicationLogic.TrackListClearedEvent -= ApplicationControllerTrackListClearedEvent;
            _applicationLogic.PlaylistChangedEvent -= HandleApplicationControllerPlaylistChangedEvent;
            _applicationLogic.PreloadsChangedEvent -= ApplicationControllerPreloadsChangedEvent;
            _applicationLogic.UpdatePlaylistUIEvent -= UpdatePlaylistGUI;
            _applicationLogic.UpdateShortlistUIEvent -= UpdateShortlistGUI;
            _applicationLogic.RedrawPlaylistUIEvent -= RebuildGUIPlaylist;
            _applicationLogic.ShowMessageEvent -= HandleGUIMessage;
            _applicationLogic.ShowNotificationMessageEvent -= HandleGUINotificationMessage;
            _applicationLogic.OpenWebDialogEvent -= HandleOpenDialogEvent;
            _applicationLogic.AccountConnectionStateChanged -= UpdateAccountConnectionLabels;
            _applicationLogic.PlayNextTrackEvent -= PlayNextTrack;
            _applicationLogic.JobFrameUpdateEvent -= HandleJobFrameUpdate;
            _applicationLogic.TrackUpdateProgressEvent -= UpdateJobProgress;
            _applicationLogic.RecheckPricesProgressEvent -= UpdateJobProgress;
            _applicationLogic.CleanupProgressEvent -= UpdateJobProgress;
            _applicationLogic.SearchTracksProgressEvent -= HandleSearchTracksProgress;
            _applicationLogic.PreloadProgressEvent -= HandlePreloadProgress;
            _applicationLogic.DownloadProgressEvent -= UpdateProgressBar;
            ApplicationLogic.UpdateJobLabelEvent -= SetJobLabel;
            ApplicationLogic.AutoSyncPollStarted -= HandleAutoSyncPollStartedEvent;
            ApplicationLogic.AutoSyncPollFinished -= HandleAutoSyncPollFinishedEvent;
            ApplicationLogic.AutoSyncLocalQueueChanged -= HandleAutoSyncLocalQueueChanged;
        }

        /// <summary>
        /// Runs on the thread that raised the event; each method it calls marshals on its own, so
        /// one update can cost up to three Invoke round trips. A null message leaves the current
        /// label text unchanged.
        /// </summary>
        private void HandleJobFrameUpdate(string message, int progress, JobActionResult actionResult, bool showCancelButton)
        {
            if (message != null)
                SetJobLabel(message);
            UpdateJobProgress(progress, actionResult);
            ShowCancelJobButton(showCancelButton);
        }

        /// <summary>
        /// Only the progress value reaches the bar; the label and colour are left as they were.
        /// </summary>
        private void HandleSearchTracksProgress(int progress, int newTrackCount)
        {
            UpdateProgressBar(progress);
        }

        /// <summary>
        /// Sets the label text and then the bar's value and colour.
        /// </summary>
        private void HandlePreloadProgress(int progress, string text, JobActionResult actionResult, List<PreloadTrack> tracks)
        {
            SetJobLabel(text);
            UpdateJobProgress(progress, actionResult);
        }

        /// <summary>
        /// Called by ApplicationLogic while it loads, before the window is shown, so its messages
        /// appear on the splash screen.
        /// </summary>
        private void ApplicationLoadHandler(ApplicationLogic l, string message)
        {
            SplashScreen.ShowMessage(message);
        }

        #region Window

        /// <summary>
        /// The splash screen is closed and the window activated before the first-run dialog, so
        /// that dialog opens in front of the main window.
        /// </summary>
        private void MainGUIShown(object sender, EventArgs e)
        {
            SplashScreen.CloseScreen();
            Activate();
            ShowSetUpDialogOnFirstRun();

            // Either the storage migration is started or the track list data is loaded, never both
            // in this handler.
            if (_applicationLogic.StorageMigrationRequired())
            {
                _applicationLogic.StartBackgroundMigrateStorage();
            }
            else
            {
                _applicationLogic.LoadTrackListData();
            }

            // Runs after whichever of the two paths above was taken.
            _applicationLogic.StartupChecks();
        }

        /// <summary>
        /// ApplicationLogic decides whether closing may go ahead; on refusal the window stays open
        /// with all events still bound.
        /// </summary>
        private void MainGUIFormClosing(object sender, FormClosingEventArgs e)
        {
            // Refusal sets e.Cancel, which keeps the form open, and returns before anything is
            // unloaded or unbound.
            if (!_applicationLogic.CloseApplication())
            {
                e.Cancel = true;
                return;
            }

            // Media is unloaded before the events are unbound.
            _mediaPlayer.UnloadMedia();
            UnbindApplicationLogicEvents();
        }

        /// <summary>
        /// keyData carries the key code with the modifier flags, so Ctrl+Shift+Right arrives as
        /// Keys.Right | Keys.Control | Keys.Shift; it matches only the NextArtist binding, because
        /// the Next binding's Ctrl+Right lacks Shift.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            foreach (var binding in HotKeyBindings)
            {
                // Equality is exact, so holding an extra modifier such as Alt stops any binding
                // from matching.
                if (keyData == (ToKeys(binding.Value.Key) | binding.Value.Value))
                {
                    DoHotKeyAction(binding.Key);
                    // Returning true marks the key as handled, so the focused control, such as a
                    // list view, does not also act on it.
                    return true;
                }
            }

            // Keys with no binding go on to normal form and control processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Translates the bindings' KeyModifier flags into Keys flags: Control | Shift becomes
        /// Keys.Control | Keys.Shift, and None becomes Keys.None. Flags other than Alt, Control and
        /// Shift add nothing.
        /// </summary>
        private static Keys ToKeys(KeyModifier modifier)
        {
            var keys = Keys.None;
            if ((modifier & KeyModifier.Alt) != 0)
                keys |= Keys.Alt;
            if ((modifier & KeyModifier.Control) != 0)
                keys |= Keys.Control;
            if ((modifier & KeyModifier.Shift) != 0)
                keys |= Keys.Shift;
            return keys;
        }

        /// <summary>
        /// Calls the same handlers as the buttons, with this and EventArgs.Empty; none of them
        /// reads its arguments. The handlers run whatever each button's Enabled state is.
        /// </summary>
        private void DoHotKeyAction(HotKeys hotKey)
        {
            switch (hotKey)
            {
                case HotKeys.Next:
                    NextButtonClick(this, EventArgs.Empty);
                    break;
                case HotKeys.NextArtist:
                    NextArtistButtonClick(this, EventArgs.Empty);
                    break;
                case HotKeys.Previous:
                    PreviousButtonClick(this, EventArgs.Empty);
                    break;
                case HotKeys.Skip:
                    SkipButtonClick(this, EventArgs.Empty);
                    break;
                case HotKeys.AddToShortlist:
                    AddToShortlistButtonClick(this, EventArgs.Empty);
                    break;
                case HotKeys.ToggleFastListen:
                    // Changing Checked raises CheckedChanged, so the hot key and the check box
                    // both reach EnableFastListen through FastListenCheckBoxCheckedChanged.
                    fastListenCheckBox.Checked = !fastListenCheckBox.Checked;
                    break;
            }
        }

        #endregion

        #region Menu

        /// <summary>
        /// ApplicationLogic carries out the fetch; the new rows arrive later through
        /// TracksAddedToPlaylistEvent.
        /// </summary>
        private void GetLatestMenuItemClick(object sender, EventArgs e)
        {
            _applicationLogic.GetLatestTracks();
        }

        /// <summary>
        /// Rebuilt every time the menu opens, so the store list reflects ApplicationLogic at that
        /// moment. The designer's "(loading)" placeholder gives the item a drop-down that can open,
        /// and it is cleared here together with the items from the previous opening.
        /// </summary>
        private void StoreChartsMenuItemDropDownOpening(object sender, EventArgs e)
        {
            storeChartsMenuItem.DropDownItems.Clear();

            // Each pair's Key is what GetStoreCharts receives and its Value is the menu text.
            var storeNames = _applicationLogic.GetAvailableDatasourceNames();
            foreach (var store in storeNames)
            {
                // A local copy per loop pass, so each menu item's lambda holds its own store key.
                var storeName = store.Key;
                storeChartsMenuItem.DropDownItems.Add(store.Value, null,
                    (s, a) => _applicationLogic.GetStoreCharts(new List<string> { storeName }));
            }

            // With no stores, the menu holds only this separator and "All stores", which passes an
            // empty list.
            storeChartsMenuItem.DropDownItems.Add(new ToolStripSeparator());
            // The lambda reads storeNames when it is clicked, so it passes every key listed at the
            // time the menu was opened.
            storeChartsMenuItem.DropDownItems.Add("All stores", null,
                (s, a) => _applicationLogic.GetStoreCharts(storeNames.Keys.ToList()));
        }

        /// <summary>
        /// Enabled only while UpdatePreloadMenuItemStatus finds tracks that are not yet preloaded.
        /// </summary>
        private void PreloadMenuItemClick(object sender, EventArgs e)
        {
            _applicationLogic.PreloadTracks();
        }

        private void ExitMenuItemClick(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region Player controls

        /// <summary>
        /// Also bound to double-clicks on both list views. It plays the first selected row of the
        /// list on the selected tab; with nothing selected it plays nothing, but the rows are still
        /// refreshed.
        /// </summary>
        private void PlayButtonClick(object sender, EventArgs e)
        {
            // The list is chosen by the selected tab, not by which list view was double-clicked;
            // both views are on separate tabs, so only the visible one can be clicked.
            if (PlaylistIsFocussed())
            {
                if (playlistListView.SelectedItems.Count > 0)
                    _applicationLogic.PlayFromPlaylistTrack((DLL_Track)playlistListView.SelectedItems[0].Tag);
            }
            else if (shortlistListView.SelectedItems.Count > 0)
            {
                _applicationLogic.PlayFromShortlistTrack((DLL_Track)shortlistListView.SelectedItems[0].Tag);
            }

            // Redraws every row of both lists, so the "Playing" mark moves to the new track and
            // off the old one.
            UpdateTrackListMarks();
        }

        /// <summary>
        /// Like Next, the tab decides which list moves back.
        /// </summary>
        private void PreviousButtonClick(object sender, EventArgs e)
        {
            if (PlaylistIsFocussed())
                _applicationLogic.PlayPreviousPlaylistTrack();
            else
                _applicationLogic.PlayPreviousShortlistTrack();

            UpdateTrackListMarks();
        }

        /// <summary>
        /// The list moved through is the one on the selected tab, which may differ from the list
        /// that was playing.
        /// </summary>
        private void NextButtonClick(object sender, EventArgs e)
        {
            if (PlaylistIsFocussed())
                _applicationLogic.PlayNextPlaylistTrack();
            else
                _applicationLogic.PlayNextShortlistTrack();

            UpdateTrackListMarks();
        }

        /// <summary>
        /// Moves only within the playlist; UpdateTrackListGUIControls disables this button while
        /// the shortlist tab is selected.
        /// </summary>
        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            _applicationLogic.PlayNextArtistPlaylistTrack();
            UpdateTrackListMarks();
        }

        /// <summary>
        /// Moves only within the playlist, like Next artist.
        /// </summary>
        private void NextLabelButtonClick(object sender, EventArgs e)
        {
            _applicationLogic.PlayNextLabelPlaylistTrack();
            UpdateTrackListMarks();
        }

        /// <summary>
        /// The skip amount comes from ApplicationLogic; no rows are redrawn because the track does
        /// not change.
        /// </summary>
        private void SkipButtonClick(object sender, EventArgs e)
        {
            _applicationLogic.SkipCurrentTrack(_applicationLogic.GetPlayerButtonSkipAmount());
        }

        /// <summary>
        /// Runs both when the user clicks the check box and when the hot key flips Checked.
        /// </summary>
        private void FastListenCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            _applicationLogic.EnableFastListen(fastListenCheckBox.Checked);
        }

        /// <summary>
        /// Acts on the playlist's current track; the new shortlist row appears when TrackLikedEvent
        /// reaches UpdateGUIForTrackLiked.
        /// </summary>
        private void AddToShortlistButtonClick(object sender, EventArgs e)
        {
            _applicationLogic.LikeCurrentPlaylistTrack();
        }

        /// <summary>
        /// A track ended: play the next one of the list that was playing.
        /// </summary>
        private void PlayNextTrack()
        {
            // The next-track timer is turned off before moving on, so the new track starts with it
            // off.
            _applicationLogic.EnablePlayNextTrackTimer(false);

            // The active list decides which list continues, unlike the Next button, which follows
            // the selected tab.
            if (_applicationLogic.GetActiveTrackList() == TrackListType.Shortlist)
                _applicationLogic.PlayNextShortlistTrack();
            else
                _applicationLogic.PlayNextPlaylistTrack();

            UpdateTrackListMarks();
        }

        /// <summary>
        /// Refills every column of every row, not only the status marks, in both lists.
        /// </summary>
        private void UpdateTrackListMarks()
        {
            UpdatePlaylistGUI();
            UpdateShortlistGUI();
        }

        /// <summary>
        /// The play buttons depend on which list is shown, so they are re-evaluated on each tab
        /// change.
        /// </summary>
        private void TrackListsTabControlSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTrackListGUIControls();
        }

        #endregion

        #region Job frame, auto-sync, account and messages

        /// <summary>
        /// Visible only while the last job frame update asked for it; BackgroundJobManager is told
        /// to stop and the job reports its own end.
        /// </summary>
        private void CancelJobButtonClick(object sender, EventArgs e)
        {
            BackgroundJobManager.MarkToStop();
        }

        /// <summary>
        /// When auto-sync is already on, the button runs a sync at once; when it is off, it takes
        /// the same path as the auto-sync menu item.
        /// </summary>
        private void AutoSyncButtonClick(object sender, EventArgs e)
        {
            if (_applicationLogic.IsAutoSyncActive())
                _applicationLogic.DoAutoSync();
            else
                AutoSyncMenuItemClick(sender, e);
        }

        /// <summary>
        /// Progress and colour are set separately, each marshalling itself.
        /// </summary>
        private void UpdateJobProgress(int progress, JobActionResult actionResult)
        {
            UpdateProgressBar(progress);
            UpdateProgressBarColour(actionResult);
        }

        /// <summary>
        /// Invoke blocks the calling thread until this same method has run again on the UI thread,
        /// where InvokeRequired is false and the label is set; every marshalled handler below
        /// follows this pattern.
        /// </summary>
        private void SetJobLabel(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new SetJobLabelCallback(SetJobLabel), text);
                return;
            }

            jobLabel.Text = text;
        }

        /// <summary>
        /// Called once from the constructor with 100.
        /// </summary>
        private void SetProgressBarMaximum(int newValue)
        {
            if (InvokeRequired)
            {
                Invoke(new SetProgressBarMaximumCallback(SetProgressBarMaximum), newValue);
                return;
            }

            jobProgressBar.Maximum = newValue;
        }

        /// <summary>
        /// The value is clamped to the bar's range so an out-of-range report can't make the setter
        /// throw: with a maximum of 100, 130 shows as 100 and -5 as the minimum of 0.
        /// </summary>
        private void UpdateProgressBar(int newValue)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarCallback(UpdateProgressBar), newValue);
                return;
            }

            jobProgressBar.Value = Math.Max(jobProgressBar.Minimum, Math.Min(jobProgressBar.Maximum, newValue));
        }

        /// <summary>
        /// Any result other than these three leaves the colour as it was.
        /// </summary>
        private void UpdateProgressBarColour(JobActionResult actionResult)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarColourCallback(UpdateProgressBarColour), actionResult);
                return;
            }

            switch (actionResult)
            {
                case JobActionResult.Success:
                    jobProgressBar.ForeColor = Color.ForestGreen;
                    break;
                case JobActionResult.Warning:
                    jobProgressBar.ForeColor = Color.Orange;
                    break;
                case JobActionResult.Error:
                    jobProgressBar.ForeColor = Color.Red;
                    break;
            }
        }

        /// <summary>
        /// The button starts hidden in the designer and is shown only while a job frame update asks
        /// for it.
        /// </summary>
        private void ShowCancelJobButton(bool show)
        {
            if (InvokeRequired)
            {
                Invoke(new ShowCancelJobButtonCallback(ShowCancelJobButton), show);
                return;
            }

            cancelJobButton.Visible = show;
        }

        /// <summary>
        /// The flag is set before the redraw so UpdateAutoSyncImageButtonState shows the syncing
        /// state.
        /// </summary>
        private void HandleAutoSyncPollStartedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleAutoSyncPollStartedEventCallback(HandleAutoSyncPollStartedEvent));
                return;
            }

            _autoSyncPollInProgress = true;
            UpdateAutoSyncImageButtonState();
        }

        /// <summary>
        /// A finished poll is when the unread message count is refreshed, with false because this
        /// is not the first load.
        /// </summary>
        private void HandleAutoSyncPollFinishedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleAutoSyncPollFinishedEventCallback(HandleAutoSyncPollFinishedEvent));
                return;
            }

            _autoSyncPollInProgress = false;
            UpdateAutoSyncImageButtonState();
            ReportMessagesToRead(false, _applicationLogic.GetUnreadChatMessagesCount());
        }

        /// <summary>
        /// Only whether any local changes are queued is shown: a count of 3 shows the image and 0
        /// clears it.
        /// </summary>
        private void HandleAutoSyncLocalQueueChanged(int count)
        {
            if (InvokeRequired)
            {
                Invoke(new HandleAutoSyncLocalQueueChangedCallback(HandleAutoSyncLocalQueueChanged), count);
                return;
            }

            UpdateAutoSyncLocalChangesImageBox(count > 0);
        }

        /// <summary>
        /// Order of precedence: a running poll wins over the active state, and off is shown only
        /// when neither holds.
        /// </summary>
        private void UpdateAutoSyncImageButtonState()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateAutoSyncImageButtonStateCallback(UpdateAutoSyncImageButtonState));
                return;
            }

            if (_autoSyncPollInProgress)
            {
                autoSyncButton.Image = AutoSyncInProgressImage;
                autoSyncButton.Text = "Syncing";
            }
            else if (_applicationLogic.IsAutoSyncActive())
            {
                autoSyncButton.Image = AutoSyncActiveImage;
                autoSyncButton.Text = "Auto-sync on";
            }
            else
            {
                autoSyncButton.Image = null;
                autoSyncButton.Text = "Auto-sync off";
            }
        }

        /// <summary>
        /// A null image leaves the picture box empty.
        /// </summary>
        private void UpdateAutoSyncLocalChangesImageBox(bool areLocalChanges)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateAutoSyncLocalChangesImageBoxCallback(UpdateAutoSyncLocalChangesImageBox), areLocalChanges);
                return;
            }

            localChangesPictureBox.Image = areLocalChanges ? AutoSyncLocalChangesImage : null;
        }

        /// <summary>
        /// Reads the connection state from ApplicationLogic each time the event fires and writes
        /// either the user's name or "Not connected".
        /// </summary>
        private void UpdateAccountConnectionLabels()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateAccountConnectionLabelsCallback(UpdateAccountConnectionLabels));
                return;
            }

            accountLabel.Text = _applicationLogic.IsConnectedToFacebook(false)
                ? "Connected as " + _applicationLogic.GetUsersName()
                : "Not connected";
        }

        /// <summary>
        /// The label shows the count as given, e.g. 3 gives "Unread messages: 3".
        /// </summary>
        private void ReportMessagesToRead(bool initialMessageLoad, int messageCount)
        {
            if (InvokeRequired)
            {
                Invoke(new ReportMessagesToReadCallback(ReportMessagesToRead), initialMessageLoad, messageCount);
                return;
            }

            messagesLabel.Text = "Unread messages: " + messageCount;
        }

        /// <summary>
        /// Enabled only while GetTotalNonPreloadedTracks is above 0; rechecked whenever
        /// PreloadsChangedEvent fires.
        /// </summary>
        private void UpdatePreloadMenuItemStatus()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdatePreloadMenuItemStatusCallback(UpdatePreloadMenuItemStatus));
                return;
            }

            preloadMenuItem.Enabled = _applicationLogic.GetTotalNonPreloadedTracks() > 0;
        }

        /// <summary>
        /// Invoke returns the UI thread's result as an object, which is cast back, so the raising
        /// thread waits for the user's answer and receives it.
        /// </summary>
        private MessageResult HandleGUIMessage(string title, string message, MessageType messageType, MessageButtons messageButtons)
        {
            if (InvokeRequired)
            {
                return (MessageResult)Invoke(new HandleGUIMessageCallback(HandleGUIMessage), title, message, messageType, messageButtons);
            }

            return GUIHelper.ShowMessageAndGetResponse(title, message, messageType, messageButtons);
        }

        /// <summary>
        /// The message goes to the status bar's left label, which springs to fill the free width.
        /// </summary>
        private void HandleGUINotificationMessage(NotificationMessage messageType, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new HandleGUINotificationMessageCallback(HandleGUINotificationMessage), messageType, message);
                return;
            }

            notificationLabel.Text = message;
        }

        /// <summary>
        /// Opens the web dialog (Dialogs/WebBrowserDialog.cs).
        /// </summary>
        private void HandleOpenDialogEvent(Core.WebDialog.WebDialogSpec webDialogSpec)
        {
            // The dialog must be created on the UI thread, so the call moves there before anything
            // else.
            if (InvokeRequired)
            {
                Invoke(new HandleOpenDialogEventCallback(HandleOpenDialogEvent), webDialogSpec);
                return;
            }

            // ShowDialog with this as owner makes the dialog modal over the window; using disposes
            // it once it closes.
            using (var dialog = new Dialogs.WebBrowserDialog(_applicationLogic, webDialogSpec))
            {
                dialog.ShowDialog(this);
            }
        }

        #endregion

        #region Track lists

        /// <summary>
        /// True when the playlist tab is selected, whatever control has keyboard focus; the Invoke
        /// path lets background callers ask as well.
        /// </summary>
        private bool PlaylistIsFocussed()
        {
            if (InvokeRequired)
            {
                return (bool)Invoke(new PlaylistIsFocussedCallback(PlaylistIsFocussed));
            }

            return trackListsTabControl.SelectedTab == playlistTabPage;
        }

        /// <summary>
        /// Counts come from ApplicationLogic, not from the list views: 12 playlist and 3 shortlist
        /// tracks give "Playlist (12)" and "Shortlist (3)".
        /// </summary>
        private void UpdateTabHeadings()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateTabHeadingsCallback(UpdateTabHeadings));
                return;
            }

            playlistTabPage.Text = "Playlist (" + _applicationLogic.GetPlaylistTrackCount() + ")";
            shortlistTabPage.Text = "Shortlist (" + _applicationLogic.GetShortlistTrackCount() + ")";
        }

        /// <summary>
        /// Example: shortlist tab selected, shortlist empty, playlist with 5 tracks; play,
        /// previous, next and skip are disabled, the artist and label buttons are disabled, and add
        /// to shortlist stays enabled because it depends only on the playlist.
        /// </summary>
        private void UpdateTrackListGUIControls()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateTrackListGUIControlsCallback(UpdateTrackListGUIControls));
                return;
            }

            var hasTracks = PlaylistIsFocussed()
                ? _applicationLogic.GetPlaylistTrackCount() > 0
                : _applicationLogic.GetShortlistTrackCount() > 0;

            playButton.Enabled = hasTracks;
            previousButton.Enabled = hasTracks;
            nextButton.Enabled = hasTracks;
            skipButton.Enabled = hasTracks;
            nextArtistButton.Enabled = hasTracks && PlaylistIsFocussed();
            nextLabelButton.Enabled = hasTracks && PlaylistIsFocussed();
            // Liking always acts on the playlist, so this button ignores which tab is selected.
            addToShortlistButton.Enabled = _applicationLogic.GetPlaylistTrackCount() > 0;
        }

        /// <summary>
        /// Headings and buttons first, then every playlist row is refilled.
        /// </summary>
        private void HandleApplicationControllerPlaylistChangedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new HandleApplicationControllerPlaylistChangedEventCallback(HandleApplicationControllerPlaylistChangedEvent));
                return;
            }

            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            UpdatePlaylistGUI();
        }

        /// <summary>
        /// Rows are added first so the heading and buttons reflect the new count.
        /// </summary>
        private void AddTracksToPlaylist(List<DLL_Track> tracksToAdd)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTracksToPlaylistCallback(AddTracksToPlaylist), tracksToAdd);
                return;
            }

            AddTracksToPlaylistGUI(tracksToAdd);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        /// <summary>
        /// BeginUpdate and EndUpdate hold off repainting until all rows are added, so a long batch
        /// paints once.
        /// </summary>
        private void AddTracksToPlaylistGUI(List<DLL_Track> tracksToAdd)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTracksToPlaylistGUICallback(AddTracksToPlaylistGUI), tracksToAdd);
                return;
            }

            // Read once before the loop, so each new row is marked against the same playing track.
            var playingTrack = PlayingTrack(TrackListType.Playlist);

            playlistListView.BeginUpdate();
            foreach (var track in tracksToAdd)
            {
                playlistListView.Items.Add(MakeTrackItem(track, playingTrack));
            }
            playlistListView.EndUpdate();
        }

        /// <summary>
        /// Appended at the end of the shortlist view and marked against the shortlist's playing
        /// track, if the shortlist is the active list.
        /// </summary>
        private void AddTrackToShortlistGUI(DLL_Track trackToAdd)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTrackToShortlistGUICallback(AddTrackToShortlistGUI), trackToAdd);
                return;
            }

            shortlistListView.Items.Add(MakeTrackItem(trackToAdd, PlayingTrack(TrackListType.Shortlist)));
        }

        /// <summary>
        /// The liked track is added to the shortlist view; the playlist row is left to other
        /// events.
        /// </summary>
        private void UpdateGUIForTrackLiked(DLL_Track trackLiked)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForTrackLikedCallback(UpdateGUIForTrackLiked), trackLiked);
                return;
            }

            AddTrackToShortlistGUI(trackLiked);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        /// <summary>
        /// Only the heading is refreshed; the buttons are not re-evaluated here.
        /// </summary>
        private void UpdateGUIForPlaylistTrackRemoved(DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForPlaylistTrackRemovedCallback(UpdateGUIForPlaylistTrackRemoved), trackRemoved);
                return;
            }

            RemoveTrackItems(playlistListView, new List<DLL_Track> { trackRemoved });
            UpdateTabHeadings();
        }

        /// <summary>
        /// Same as the single-track case, with every row matching any of the tracks removed.
        /// </summary>
        private void UpdateGUIForPlaylistTracksRemoved(List<DLL_Track> tracksRemoved)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForPlaylistTracksRemovedCallback(UpdateGUIForPlaylistTracksRemoved), tracksRemoved);
                return;
            }

            RemoveTrackItems(playlistListView, tracksRemoved);
            UpdateTabHeadings();
        }

        private void UpdateGUIForShortlistTrackRemoved(DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForShortlistTrackRemovedCallback(UpdateGUIForShortlistTrackRemoved), trackRemoved);
                return;
            }

            RemoveTrackItems(shortlistListView, new List<DLL_Track> { trackRemoved });
            UpdateTabHeadings();
        }

        /// <summary>
        /// Every row matching the track is refreshed, so duplicates in one list are all updated.
        /// </summary>
        private void ApplicationControllerTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (InvokeRequired)
            {
                Invoke(new ApplicationControllerTrackUpdatedEventCallback(ApplicationControllerTrackUpdatedEvent), track, list);
                return;
            }

            var listView = list == TrackListType.Shortlist ? shortlistListView : playlistListView;
            var playingTrack = PlayingTrack(list);

            foreach (ListViewItem item in listView.Items)
            {
                if (SameTrack((DLL_Track)item.Tag, track))
                {
                    // The row's Tag is replaced with the incoming object, so later fills and
                    // matches read the updated track.
                    item.Tag = track;
                    FillTrackItem(item, playingTrack);
                }
            }
        }

        /// <summary>
        /// Any type other than Shortlist clears the playlist view.
        /// </summary>
        private void ApplicationControllerTrackListClearedEvent(ApplicationLogic l, TrackListType type)
        {
            if (InvokeRequired)
            {
                Invoke(new ApplicationControllerTrackListClearedEventCallback(ApplicationControllerTrackListClearedEvent), l, type);
                return;
            }

            if (type == TrackListType.Shortlist)
                ClearShortlistGUI();
            else
                ClearPlaylistGUI();

            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        /// <summary>
        /// Only the preload menu item depends on preloads in this window.
        /// </summary>
        private void ApplicationControllerPreloadsChangedEvent()
        {
            if (InvokeRequired)
            {
                Invoke(new ApplicationControllerPreloadsChangedEventCallback(ApplicationControllerPreloadsChangedEvent));
                return;
            }

            UpdatePreloadMenuItemStatus();
        }

        /// <summary>
        /// Removes rows only; headings and buttons are left to the caller.
        /// </summary>
        private void ClearPlaylistGUI()
        {
            if (InvokeRequired)
            {
                Invoke(new ClearPlaylistGUICallback(ClearPlaylistGUI));
                return;
            }

            playlistListView.Items.Clear();
        }

        private void ClearShortlistGUI()
        {
            if (InvokeRequired)
            {
                Invoke(new ClearShortlistGUICallback(ClearShortlistGUI));
                return;
            }

            shortlistListView.Items.Clear();
        }

        /// <summary>
        /// Clears the view and refills it from ApplicationLogic's current playlist, then refreshes
        /// the heading.
        /// </summary>
        private void RebuildGUIPlaylist()
        {
            if (InvokeRequired)
            {
                Invoke(new RebuildGUIPlaylistCallback(RebuildGUIPlaylist));
                return;
            }

            ClearPlaylistGUI();
            // The playlist is turned into the List that AddTracksToPlaylistGUI takes; that method
            // paints the batch once.
            AddTracksToPlaylistGUI(_applicationLogic.GetPlaylistArray().ToArray().ToList());
            UpdateTabHeadings();
        }

        /// <summary>
        /// Clears and refills the shortlist view inside one BeginUpdate and EndUpdate pair.
        /// </summary>
        private void RebuildGUIShortlist()
        {
            if (InvokeRequired)
            {
                Invoke(new RebuildGUIShortlistCallback(RebuildGUIShortlist));
                return;
            }

            // Read once so every row is marked against the same playing track.
            var playingTrack = PlayingTrack(TrackListType.Shortlist);

            shortlistListView.BeginUpdate();
            shortlistListView.Items.Clear();
            foreach (var track in _applicationLogic.GetShortlistArray().ToArray())
            {
                shortlistListView.Items.Add(MakeTrackItem(track, playingTrack));
            }
            shortlistListView.EndUpdate();
            UpdateTabHeadings();
        }

        /// <summary>
        /// Refills the playlist's rows, as a later store may have added to their tracks, and their marks.
        /// </summary>
        private void UpdatePlaylistGUI()
        {
            // Invoke waits until the redraw has run on the UI thread.
            if (InvokeRequired)
            {
                Invoke(new UpdatePlaylistGUICallback(UpdatePlaylistGUI));
                return;
            }

            FillTrackItems(playlistListView, PlayingTrack(TrackListType.Playlist));
        }

        private void UpdateShortlistGUI()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateShortlistGUICallback(UpdateShortlistGUI));
                return;
            }

            FillTrackItems(shortlistListView, PlayingTrack(TrackListType.Shortlist));
        }

        /// <summary>
        /// The track playing in the list, when that list is the one playing.
        /// </summary>
        private DLL_Track PlayingTrack(TrackListType list)
        {
            // Returns null for a list that is not the active one, so no row of that list gets the
            // "Playing" mark.
            if (_applicationLogic.GetActiveTrackList() != list)
                return null;

            return list == TrackListType.Shortlist
                ? _applicationLogic.GetPlayingShortlistTrack()
                : _applicationLogic.GetPlayingPlaylistTrack();
        }

        /// <summary>
        /// Two references match when they are the same object, including both null, or when both
        /// are non-null and have equal Title and Artist; other fields such as Remixer are not
        /// compared.
        /// </summary>
        private static bool SameTrack(DLL_Track a, DLL_Track b)
        {
            return a == b || (a != null && b != null && a.Title == b.Title && a.Artist == b.Artist);
        }

        private ListViewItem MakeTrackItem(DLL_Track track, DLL_Track playingTrack)
        {
            // Nine empty strings give the item the nine columns laid out in the designer, Status
            // through Cheapest; item.Text is column 0, Status, set in DrawTrackMark.
            var item = new ListViewItem(Enumerable.Repeat("", 9).ToArray()) { Tag = track };
            FillTrackItem(item, playingTrack);
            return item;
        }

        /// <summary>
        /// Fills columns 1 to 8 from the row's Tag and then the status mark; it is the single place
        /// that turns a track into row text.
        /// </summary>
        private void FillTrackItem(ListViewItem item, DLL_Track playingTrack)
        {
            var track = (DLL_Track)item.Tag;

            item.SubItems[1].Text = track.Artist;
            item.SubItems[2].Text = track.Title;
            item.SubItems[3].Text = track.Remixer;
            item.SubItems[4].Text = track.PublishingLabel;
            // A null Genres list shows as empty; ["House", "Techno"] shows as "House, Techno".
            item.SubItems[5].Text = track.Genres == null ? "" : String.Join(", ", track.Genres);
            // DateTime.MinValue is shown as an empty cell; any other date uses the short date
            // format of the current culture.
            item.SubItems[6].Text = track.ReleaseDate == DateTime.MinValue ? "" : track.ReleaseDate.ToShortDateString();
            // A BPM of 0 or less is shown as an empty cell.
            item.SubItems[7].Text = track.Bpm > 0 ? track.Bpm.ToString() : "";
            // The price text is worked out by ApplicationLogic for each row on every fill.
            item.SubItems[8].Text = _applicationLogic.GetCheapestPriceForTrackAsString(track);
            DrawTrackMark(item, playingTrack);
        }

        private void FillTrackItems(ListView listView, DLL_Track playingTrack)
        {
            listView.BeginUpdate();
            foreach (ListViewItem item in listView.Items)
            {
                FillTrackItem(item, playingTrack);
            }
            listView.EndUpdate();
        }

        /// <summary>
        /// Status precedence is Playing, then Listened, then blank; the row colour follows the same
        /// order: blue, gray, then the system's window text colour.
        /// </summary>
        private static void DrawTrackMark(ListViewItem item, DLL_Track playingTrack)
        {
            var track = (DLL_Track)item.Tag;
            // With no playing track (the list is not active), no row is marked "Playing", even one
            // whose track is null.
            var playing = playingTrack != null && SameTrack(track, playingTrack);

            item.Text = playing ? "Playing" : track.Listened ? "Listened" : "";
            item.ForeColor = playing ? Color.Blue : track.Listened ? Color.Gray : SystemColors.WindowText;
        }

        /// <summary>
        /// Removes every row whose track matches any of the given tracks; each row is compared with
        /// the whole list, so the work grows with rows times tracks.
        /// </summary>
        private static void RemoveTrackItems(ListView listView, List<DLL_Track> tracks)
        {
            listView.BeginUpdate();
            // Walks backwards so RemoveAt never shifts a row that hasn't been visited yet: rows
            // [A, B, A] with A removed drop index 2, keep 1, drop 0, leaving [B].
            for (var i = listView.Items.Count - 1; i >= 0; i--)
            {
                var itemTrack = (DLL_Track)listView.Items[i].Tag;
                if (tracks.Any(track => SameTrack(itemTrack, track)))
                {
                    listView.Items.RemoveAt(i);
                }
            }
            listView.EndUpdate();
        }

        #endregion
    }
}
