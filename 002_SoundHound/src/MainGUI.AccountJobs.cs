/*
 * Adds the Account, Tools and Help menus to the window's menu strip and handles their clicks,
 * mostly by calling ApplicationLogic and reporting the outcome in a message box or the
 * notification label. BuildAccountJobMenus creates the menus, keeps the items whose state changes,
 * and subscribes five ApplicationLogic events; closing the form unsubscribes those same five. Any
 * handler that may run off the UI thread checks InvokeRequired and calls itself again through a
 * matching delegate. Menu state is not tracked: it is read back from ApplicationLogic each time a
 * menu opens.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.SyncLogic;
using SoundHound.Dialogs;

namespace SoundHound
{
    /// <summary>
    /// The account and program jobs: the account and its auto-sync and devices, messages,
    /// feedback and reports, updates, files, packages, links and support. Each menu item calls
    /// ApplicationLogic and shows what comes back; ApplicationLogic's answers from other threads
    /// are marshalled with Invoke, as in MainGUI.Logic.cs.
    /// </summary>
    public partial class MainGUI
    {
        /// <summary>
        /// Each delegate matches one handler's signature, so Invoke or BeginInvoke can call that
        /// handler again on the UI thread with the same arguments.
        /// </summary>
        private delegate void SendAppReportFinishedCallback(SendCrashReportResult result);

        private delegate void NotifyUserOfUpdateCallback();

        private delegate void DownloadCompleteCallback();

        private delegate void ApplicationExitCallback();

        private delegate void ShowAccountJobMessageCallback(string title, string message);

        /// <summary>
        /// These four items are kept as fields because their Enabled or Checked state is refreshed
        /// whenever their menu opens; they stay null until BuildAccountJobMenus runs.
        /// </summary>
        private ToolStripMenuItem connectMenuItem;
        private ToolStripMenuItem disconnectMenuItem;
        private ToolStripMenuItem autoSyncMenuItem;
        private ToolStripMenuItem debugModeMenuItem;

        partial void BuildAccountJobMenus()
        {
            var accountMenuItem = new ToolStripMenuItem("&Account");
            connectMenuItem = new ToolStripMenuItem("&Connect with Facebook..", null, ConnectMenuItemClick);
            // Disconnecting calls ApplicationLogic at once, with no confirmation asked here.
            disconnectMenuItem = new ToolStripMenuItem("&Disconnect", null, (s, e) => _applicationLogic.DisconnectFromFacebook());
            autoSyncMenuItem = new ToolStripMenuItem("&Auto-sync", null, AutoSyncMenuItemClick);
            accountMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                connectMenuItem,
                disconnectMenuItem,
                new ToolStripMenuItem("Share the selected &track..", null, ShareTrackMenuItemClick),
                new ToolStripMenuItem("Share &Trackhunter..", null, (s, e) => _applicationLogic.ShareApplicationOnFacebook()),
                new ToolStripSeparator(),
                autoSyncMenuItem,
                new ToolStripMenuItem("&Sync now", null, (s, e) => _applicationLogic.DoAutoSync()),
                new ToolStripMenuItem("Send all data to the other de&vices", null, SendAllAutoSyncDataMenuItemClick),
                new ToolStripMenuItem("D&evices..", null, DevicesMenuItemClick),
                new ToolStripSeparator(),
                new ToolStripMenuItem("&Messages..", null, MessagesMenuItemClick),
                new ToolStripMenuItem("&Fan page", null, (s, e) => OpenUrlInBrowser(_applicationLogic.GetFacebookTrackhunterFanPageUrl()))
            });
            // The account state is read again on every opening, so a sign-in finished in a browser
            // dialog shows the next time the menu opens.
            accountMenuItem.DropDownOpening += AccountMenuItemDropDownOpening;

            var toolsMenuItem = new ToolStripMenuItem("T&ools");
            debugModeMenuItem = new ToolStripMenuItem("&Debug mode", null, DebugModeMenuItemClick);
            toolsMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("&Tag a file for the selected shortlist track..", null, TagFileMenuItemClick),
                new ToolStripMenuItem("&Convert a WAV file to AIFF..", null, ConvertWavMenuItemClick),
                new ToolStripMenuItem("Download c&over art of the selected track", null, DownloadCoverArtMenuItemClick),
                new ToolStripSeparator(),
                new ToolStripMenuItem("&Export a package..", null, ExportPackageMenuItemClick),
                new ToolStripMenuItem("&Import a package..", null, ImportPackageMenuItemClick),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Apply a &fix code..", null, ApplyFixMenuItemClick),
                debugModeMenuItem
            });
            // The check mark is read from ApplicationLogic on every opening rather than kept in
            // the item.
            toolsMenuItem.DropDownOpening += (s, e) => debugModeMenuItem.Checked = _applicationLogic.DebuggingModeEnabled();

            var helpMenuItem = new ToolStripMenuItem("&Help");
            helpMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("&Support", null, (s, e) => OpenUrlInBrowser(_applicationLogic.GetSupportPageUrl())),
                new ToolStripMenuItem("&Privacy policy", null, (s, e) => OpenUrlInBrowser(_applicationLogic.GetPrivacyPolicyPageUrl())),
                new ToolStripMenuItem("&Terms and conditions", null, (s, e) => OpenUrlInBrowser(_applicationLogic.GetTermsAndConditionsPageUrl())),
                new ToolStripMenuItem("&Licence agreement", null, (s, e) => OpenUrlInBrowser(_applicationLogic.GetEULAPageUrl())),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Send &feedback..", null, (s, e) => _applicationLogic.OpenSendFeedbackDialog()),
                new ToolStripMenuItem("&Newsletter..", null, (s, e) => _applicationLogic.OpenNewsletterSignupDialog()),
                new ToolStripMenuItem("Send an application &report..", null, ApplicationReportMenuItemClick),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Check for &updates", null, CheckForUpdatesMenuItemClick),
                new ToolStripMenuItem("&What's new", null, WhatsNewMenuItemClick)
            });

            // AddRange appends, so the three menus come after any items the strip already holds.
            menuStrip.Items.AddRange(new ToolStripItem[] { accountMenuItem, toolsMenuItem, helpMenuItem });

            // Each subscription here has its matching removal in UnbindAccountJobEvents; adding an
            // event on one side without the other leaves a handler bound or removes one that was
            // never added.
            _applicationLogic.SendAppReportFinishedEvent += HandleSendAppReportFinished;
            _applicationLogic.NotifyUserOfUpdateEvent += HandleNotifyUserOfUpdate;
            _applicationLogic.DownloadCompleteEvent += HandleDownloadComplete;
            _applicationLogic.ApplicationExitEvent += HandleApplicationExit;
            _applicationLogic.FixActionEvent += HandleFixAction;
            // Unbinding on close keeps ApplicationLogic's events from reaching handlers whose
            // Invoke or BeginInvoke would act on a disposed form.
            FormClosed += (s, e) => UnbindAccountJobEvents();
        }

        private void UnbindAccountJobEvents()
        {
            _applicationLogic.SendAppReportFinishedEvent -= HandleSendAppReportFinished;
            _applicationLogic.NotifyUserOfUpdateEvent -= HandleNotifyUserOfUpdate;
            _applicationLogic.DownloadCompleteEvent -= HandleDownloadComplete;
            _applicationLogic.ApplicationExitEvent -= HandleApplicationExit;
            _applicationLogic.FixActionEvent -= HandleFixAction;
        }

        /// <summary>
        /// Opens the address in the system browser; when that fails the address is shown instead.
        /// </summary>
        internal static void OpenUrlInBrowser(string url)
        {
            if (!url.Contains("://"))
            {
                url = "http://" + url;
            }

            try
            {
                // Process.Start with an address hands it to the shell, which opens the system's
                // default handler; any exception from that leads to the message below.
                Process.Start(url);
            }
            catch (Exception)
            {
                GUIHelper.ShowMessage("Open in your browser", "The browser could not be started. The address is:\n\n" + url, MessageType.Information, MessageButtons.OK);
            }
        }

        private void ShowAccountJobMessage(string title, string message)
        {
            // Any thread may call this; Invoke blocks the calling thread until the user has closed
            // the message box.
            if (InvokeRequired)
            {
                Invoke(new ShowAccountJobMessageCallback(ShowAccountJobMessage), title, message);
                return;
            }

            GUIHelper.ShowMessage(title, message, MessageType.Information, MessageButtons.OK);
        }

        /// <summary>
        /// The track selected in the list on show.
        /// </summary>
        private DLL_Track SelectedTrack()
        {
            // Only the first selected row counts, and its Tag holds the DLL_Track. With nothing
            // selected the result is null, which every caller checks.
            var listView = PlaylistIsFocussed() ? playlistListView : shortlistListView;
            return listView.SelectedItems.Count > 0 ? (DLL_Track)listView.SelectedItems[0].Tag : null;
        }

        #region Account and auto-sync

        private void AccountMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // One reading feeds both items, so Connect and Disconnect are always in opposite
            // states.
            var connected = _applicationLogic.IsConnectedToFacebook(false);
            connectMenuItem.Enabled = !connected;
            disconnectMenuItem.Enabled = connected;
            autoSyncMenuItem.Checked = _applicationLogic.IsAutoSyncActive();
        }

        private void ConnectMenuItemClick(object sender, EventArgs e)
        {
            _applicationLogic.ConnectToFacebook();
        }

        private void ShareTrackMenuItemClick(object sender, EventArgs e)
        {
            // Without a selection nothing is passed to ApplicationLogic.
            var track = SelectedTrack();
            if (track == null)
            {
                ShowAccountJobMessage("Share a track", "Select the track to share first.");
                return;
            }

            _applicationLogic.ShareTrackOnFacebook(track);
        }

        /// <summary>
        /// ApplicationLogic asks the user whether to pull the other devices' data when switching on.
        /// </summary>
        private void AutoSyncMenuItemClick(object sender, EventArgs e)
        {
            // The toggle runs first, so the button and the local-changes indicator are refreshed
            // from the new state.
            _applicationLogic.ToggleAutoSyncState();
            UpdateAutoSyncImageButtonState();
            UpdateAutoSyncLocalChangesImageBox(_applicationLogic.AutoSyncLocalChangesExist());
        }

        private void SendAllAutoSyncDataMenuItemClick(object sender, EventArgs e)
        {
            // Sending is refused while auto-sync is off, and ApplicationLogic is not called.
            if (!_applicationLogic.IsAutoSyncActive())
            {
                ShowAccountJobMessage("Auto-sync", "Switch auto-sync on first.");
                return;
            }

            _applicationLogic.SendAllAutoSyncDataToOtherDevices();
        }

        private void DevicesMenuItemClick(object sender, EventArgs e)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // disposes it after it returns.
            using (var dialog = new DevicesDialog(_applicationLogic))
            {
                dialog.ShowDialog(this);
            }
        }

        #endregion

        #region Messages, feedback and reports

        private void MessagesMenuItemClick(object sender, EventArgs e)
        {
            // This runs before the null check, so it happens even when there is no message to
            // show.
            ReportMessagesToRead(false, _applicationLogic.GetUnreadChatMessagesCount());

            var message = _applicationLogic.GetInAppMessage();
            if (message == null)
            {
                ShowAccountJobMessage("Messages", "There is no new message.");
                return;
            }

            using (var dialog = new InAppMessageDialog(_applicationLogic, message))
            {
                dialog.ShowDialog(this);
            }
        }

        private void ApplicationReportMenuItemClick(object sender, EventArgs e)
        {
            using (var dialog = new ApplicationReportDialog(_applicationLogic))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Raised when a report send ends, possibly off the UI thread.
        /// </summary>
        private void HandleSendAppReportFinished(SendCrashReportResult result)
        {
            if (InvokeRequired)
            {
                Invoke(new SendAppReportFinishedCallback(HandleSendAppReportFinished), result);
                return;
            }

            // Successful picks both the text and the icon: a failure with the message "timeout"
            // shows "The report could not be sent: timeout" as an error.
            GUIHelper.ShowMessage("Application report",
                result.Successful ? "The report was sent, thank you." : "The report could not be sent: " + result.Message,
                result.Successful ? MessageType.Information : MessageType.Error, MessageButtons.OK);
        }

        #endregion

        #region Updates

        /// <summary>
        /// The check calls the maker's server, so it runs off the UI thread; a found update is
        /// downloaded as a background job.
        /// </summary>
        private void CheckForUpdatesMenuItemClick(object sender, EventArgs e)
        {
            // ShowAccountJobMessage marshals itself to the UI thread, so it can be called from the
            // pool thread. A true result shows nothing here.
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (!_applicationLogic.CheckForUpdates())
                {
                    ShowAccountJobMessage("Updates", "No new update was found (the version is checked once per run).");
                }
            });
        }

        private void HandleNotifyUserOfUpdate()
        {
            if (InvokeRequired)
            {
                Invoke(new NotifyUserOfUpdateCallback(HandleNotifyUserOfUpdate));
                return;
            }

            // The label must only be touched on the UI thread, hence the check above.
            notificationLabel.Text = "An update is available and is being downloaded";
        }

        /// <summary>
        /// Asked after the download job has ended, so that closing the window isn't refused.
        /// </summary>
        private void HandleDownloadComplete()
        {
            if (InvokeRequired)
            {
                // BeginInvoke, unlike Invoke, queues the call and returns at once, so the thread
                // that raised the event is not held while the question waits for an answer.
                BeginInvoke(new DownloadCompleteCallback(HandleDownloadComplete));
                return;
            }

            notificationLabel.Text = "The update has been downloaded";

            if (GUIHelper.ShowMessageAndGetResponse("Update", "The update has been downloaded. Close Trackhunter and install it now?",
                    MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
            {
                // InstallUpdate is called only on Yes; No leaves the downloaded update in place
                // and the program running.
                _applicationLogic.InstallUpdate();
            }
        }

        private void HandleApplicationExit()
        {
            if (InvokeRequired)
            {
                // The close is queued in the same way; when it runs it raises FormClosed, which
                // also unbinds these events.
                BeginInvoke(new ApplicationExitCallback(HandleApplicationExit));
                return;
            }

            Close();
        }

        private void WhatsNewMenuItemClick(object sender, EventArgs e)
        {
            var whatsNewText = _applicationLogic.GetWhatsNewText(true, false);
            // Both null and empty text give the fallback line.
            ShowAccountJobMessage("What's new", String.IsNullOrEmpty(whatsNewText) ? "There are no release notes." : whatsNewText);
        }

        #endregion

        #region Files and packages

        private void TagFileMenuItemClick(object sender, EventArgs e)
        {
            // Unlike SelectedTrack, this looks only at the shortlist, whichever list has the
            // focus.
            if (shortlistListView.SelectedItems.Count == 0)
            {
                ShowAccountJobMessage("Tag a file", "Select the shortlist track the file was bought for first.");
                return;
            }

            var track = (DLL_Track)shortlistListView.SelectedItems[0].Tag;

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "The audio file of " + track.Artist + " - " + track.Title;
                openFileDialog.Filter = "Audio files|*.mp3;*.wav;*.aiff;*.aif;*.flac;*.m4a|All files|*.*";
                // Cancelling the file choice ends the job with no message.
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The tags are copied from the track. CoverArtPath takes whatever DownloadCoverArt
                // returns, which the cover-art item treats as failed when it is null.
                var tags = new TrackTAGS
                {
                    Title = track.Title,
                    Artist = track.Artist,
                    Remixer = track.Remixer,
                    PublishingLabel = track.PublishingLabel,
                    Genres = track.Genres,
                    ReleaseDate = track.ReleaseDate,
                    Bpm = track.Bpm,
                    CoverArtPath = _applicationLogic.DownloadCoverArt(track)
                };

                // ProcessTaggedTrack is called only after the file was tagged, so a failed tag
                // leaves the track's state unchanged.
                if (ApplicationLogic.TagFile(openFileDialog.FileName, tags, null))
                {
                    _applicationLogic.ProcessTaggedTrack(track);
                    ShowAccountJobMessage("Tag a file", "The file was tagged.");
                }
                else
                {
                    ShowAccountJobMessage("Tag a file", "The file could not be tagged (see the log).");
                }
            }
        }

        private void ConvertWavMenuItemClick(object sender, EventArgs e)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "The WAV file to convert";
                openFileDialog.Filter = "WAV files|*.wav";
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A null path means the conversion failed.
                var aiffFilepath = _applicationLogic.ConvertWavToAiff(openFileDialog.FileName);
                ShowAccountJobMessage("Convert to AIFF", aiffFilepath != null
                    ? "The file was converted to " + aiffFilepath
                    : "The file could not be converted (see the log).");
            }
        }

        private void DownloadCoverArtMenuItemClick(object sender, EventArgs e)
        {
            var track = SelectedTrack();
            if (track == null)
            {
                ShowAccountJobMessage("Cover art", "Select a track first.");
                return;
            }

            var coverArtPath = _applicationLogic.DownloadCoverArt(track);
            ShowAccountJobMessage("Cover art", coverArtPath != null
                ? "The cover art was saved to " + coverArtPath
                : "The track's cover art could not be downloaded.");
        }

        private void ExportPackageMenuItemClick(object sender, EventArgs e)
        {
            using (var dialog = new PackageExportDialog())
            using (var saveFileDialog = new SaveFileDialog())
            {
                // The data types are chosen before the file, so cancelling or choosing none ends
                // the job before the save dialog appears.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.DataTypes.Count == 0)
                {
                    return;
                }

                saveFileDialog.Title = "Export a package";
                saveFileDialog.Filter = "Packages|*" + SyncHelper.PackageFileExtension;
                saveFileDialog.DefaultExt = SyncHelper.PackageFileExtension;
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A false result is reported as a busy job, the only failure message given here.
                if (!SyncHelper.ExportPackage(saveFileDialog.FileName, dialog.DataTypes))
                {
                    ShowAccountJobMessage("Export a package", "Please wait for the running job to finish.");
                }
            }
        }

        private void ImportPackageMenuItemClick(object sender, EventArgs e)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Import a package";
                openFileDialog.Filter = "Packages|*" + SyncHelper.PackageFileExtension;
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                using (var dialog = new PackageImportDialog(openFileDialog.FileName))
                {
                    // The file is chosen first and handed to the dialog; cancelling or choosing no
                    // action ends the job without importing.
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.ImportActions.Count == 0)
                    {
                        return;
                    }

                    // As with export, a false result is reported as a busy job.
                    if (!SyncHelper.ImportPackage(openFileDialog.FileName, dialog.ImportActions))
                    {
                        ShowAccountJobMessage("Import a package", "Please wait for the running job to finish.");
                    }
                }
            }
        }

        #endregion

        #region Support

        private void ApplyFixMenuItemClick(object sender, EventArgs e)
        {
            using (var dialog = new InputDialog("Apply a fix", "The fix code support gave you:"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A false result is explained by the code given: for an empty code the user is
                // asked for one, otherwise for a busy job.
                if (!_applicationLogic.ApplyFix(dialog.Value))
                {
                    ShowAccountJobMessage("Apply a fix", String.IsNullOrEmpty(dialog.Value)
                        ? "Please give a fix code."
                        : "Please wait for the running job to finish.");
                }
            }
        }

        private void HandleFixAction(FixActionCode code, string message)
        {
            // No InvokeRequired check is needed here, since ShowAccountJobMessage does it. The
            // title adds the code's name, so a code named Reset gives "Fix Reset".
            ShowAccountJobMessage("Fix " + code, message);
        }

        private void DebugModeMenuItemClick(object sender, EventArgs e)
        {
            // The new state is the opposite of the current one; the label then reads the state
            // back, so it shows what ApplicationLogic actually holds.
            _applicationLogic.SetDebugging(!_applicationLogic.DebuggingModeEnabled());
            notificationLabel.Text = _applicationLogic.DebuggingModeEnabled() ? "Debug mode on" : "Debug mode off";
        }

        #endregion
    }
}
