/*
 * Declares the hotkey and key-modifier enums, the auto-sync status images and a set of private
 * delegate types for the main form class. Each delegate's signature fixes the arguments for one
 * named GUI update or event routine: track lists, single tracks, counts, flags, job results,
 * dialog specs or message text. Together with the bitmaps, these types are what the rest of the
 * class builds its calls and status display on.
 */
using Core;
using APICommon.Common;
using System.Collections.Generic;
using SoundHound.Properties;
using System.Drawing;
using System.Windows.Forms;
using WMPLib;

namespace SoundHound
{
    public partial class MainGUI : Form
    {
        #region Public Types

        /// <summary>
        /// No explicit values are given, so members number from 0 in declaration order (Next is 0,
        /// ToggleFastListen is 5). Reordering them changes any stored or compared numbers.
        /// </summary>
        public enum HotKeys
        {
            Next,
            NextArtist,
            Previous,
            Skip,
            AddToShortlist,
            ToggleFastListen
        }

        #endregion

        /// <summary>
        /// Static readonly, so each bitmap is read from resources once per type and shared by every
        /// MainGUI instance. The same applies to the next two images.
        /// </summary>
        private static readonly Bitmap AutoSyncActiveImage = Resources.autosync_active;

        private static readonly Bitmap AutoSyncLocalChangesImage = Resources.autosync_local_changes;

        private static readonly Bitmap AutoSyncInProgressImage = Resources.autosync_inprogress;
        #region Delegates

        private delegate void AddTrackToShortlistGUICallback(DLL_Track trackToAdd);

        private delegate void AddTracksToPlaylistCallback(List<DLL_Track> tracksToAdd);

        private delegate void AddTracksToPlaylistGUICallback(List<DLL_Track> tracksToAdd);

        private delegate void AlignPlaylistColumnsToFitCallback();

        private delegate void AlignShortlistColumnsToFitCallback();

        private delegate void ApplicationControllerPreloadsChangedEventCallback();

        /// <summary>
        /// Carries both the ApplicationLogic instance that raised the clear and the TrackListType
        /// that was emptied, so one routine can serve both lists.
        /// </summary>
        private delegate void ApplicationControllerTrackListClearedEventCallback(
            ApplicationLogic l,
            TrackListType type);

        private delegate void ApplicationControllerTrackUpdatedEventCallback(DLL_Track track, TrackListType list);

        private delegate void ClearPlaylistGUICallback();

        private delegate void ClearShortlistGUICallback();

        private delegate void HandleApplicationControllerPlaylistChangedEventCallback();

        /// <summary>
        /// The int carries the size of the local auto-sync queue to display.
        /// </summary>
        private delegate void HandleAutoSyncLocalQueueChangedCallback(int count);

        private delegate void HandleAutoSyncPollFinishedEventCallback();

        private delegate void HandleAutoSyncPollStartedEventCallback();

        /// <summary>
        /// The only delegate that returns a value. Its parameters match
        /// GUIHelper.ShowMessageAndGetResponse, so a target of that shape can hand the user's
        /// MessageResult back to the caller.
        /// </summary>
        private delegate MessageResult HandleGUIMessageCallback(
            string title,
            string message,
            MessageType messageType,
            MessageButtons messageButtons);

        private delegate void HandleGUINotificationMessageCallback(NotificationMessage messageType, string message);

        private delegate void HandleOpenDialogEventCallback(Core.WebDialog.WebDialogSpec webDialogSpec);

        /// <summary>
        /// Values are powers of two so they can be combined bitwise, for example Control | Shift
        /// gives 6 and Alt | WinKey gives 9. None (0) means no modifier.
        /// </summary>
        internal enum KeyModifier
        {
            None = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            WinKey = 8
        }

        /// <summary>
        /// Returns bool, so invoking it gives the caller the playlist's focus state.
        /// ShortlistIsFocussedCallback follows the same pattern.
        /// </summary>
        private delegate bool PlaylistIsFocussedCallback();

        private delegate void RebuildGUIPlaylistCallback();

        private delegate void RebuildGUIShortlistCallback();

        private delegate void ReportMessagesToReadCallback(bool initialMessageLoad, int messageCount);

        private delegate void SetJobLabelCallback(string text);

        private delegate void SetProgressBarMaximumCallback(int newValue);

        private delegate bool ShortlistIsFocussedCallback();

        private delegate void ShowCancelJobButtonCallback(bool show);

        private delegate void UpdateAccountConnectionLabelsCallback();

        private delegate void UpdateAutoSyncImageButtonStateCallback();

        private delegate void UpdateAutoSyncLocalChangesImageBoxCallback(bool areLocalChanges);

        private delegate void UpdateGUIForPlaylistTrackRemovedCallback(DLL_Track trackRemoved);

        private delegate void UpdateGUIForPlaylistTracksRemovedCallback(List<DLL_Track> tracksRemoved);

        private delegate void UpdateGUIForShortlistTrackRemovedCallback(DLL_Track trackRemoved);

        private delegate void UpdateGUIForTrackLikedCallback(DLL_Track trackLiked);

        private delegate void UpdatePlaylistGUICallback();

        private delegate void UpdatePreloadMenuItemStatusCallback();

        private delegate void UpdateProgressBarCallback(int newValue);

        private delegate void UpdateProgressBarColourCallback(JobActionResult actionResult);

        private delegate void UpdateShortlistGUICallback();

        private delegate void UpdateTabHeadingsCallback();

        private delegate void UpdateTrackListGUIControlsCallback();

        #endregion
    }
}
