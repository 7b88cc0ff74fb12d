/*
 * Drives ApplicationLogic through AppSession against the StandInFixture server for the jobs that
 * need the maker's server: start-up profile updates, popular and DJ chart tracks, sign-in,
 * AutoSync between devices, the devices list, updates, an unreachable server and chat counts.
 * Start opens a run on a data folder and records the dialogs, added tracks and liked tracks it
 * reports; opening a second run on the same folder is the program started again. Close waits for a
 * run's background job before closing it, and a run marked Killed is left as if the program died.
 * Dispose makes the server reachable again, closes the runs still open and deletes every folder
 * NewFolder made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.Devices;
using Core;
using Core.ActionTracking;
using Core.AutoSync;
using Core.WebDialog;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that go through the maker's server (issue 6), each driving ApplicationLogic (an
    /// AppSession) as the window does, against the stand-in (stubs/WebStandIn: ApiSite and
    /// FacebookSite) started once for the class. A second session on a data folder is the program
    /// started again. Users and genres are new in each test, as the stand-in keeps what every test
    /// sent it.
    /// </summary>
    public class ServerTests : IClassFixture<StandInFixture>, IDisposable
    {
        private readonly StandInFixture _standIn;
        private readonly List<string> _folders = new List<string>();
        private readonly List<ProgramRun> _runs = new List<ProgramRun>();

        public ServerTests(StandInFixture standIn)
        {
            _standIn = standIn;
            // Each test starts with the server reachable, whatever the test before it left.
            _standIn.Reachable(true);
        }

        public void Dispose()
        {
            // Reset first, so sessions disposed below can reach the server.
            _standIn.Reachable(true);
            // a run left open ends as the window ends it; one the test ended without closing stays so
            foreach (var run in _runs.Where(r => !r.Closed && !r.Killed))
            {
                run.Session.Dispose();
            }
            foreach (var folder in _folders)
            {
                try
                {
                    // A folder still in use raises IOException; it is left behind and the test is
                    // not failed for it.
                    Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                }
            }
        }

        [Fact]
        public void StartUpProfileUpdateSendsTheQueuedActionsAndMarksThemConsumed()
        {
            var folder = NewFolder();
            var firstRun = Start(folder);
            firstRun.Logic.LikePlaylistTrack(Track("Queued Up", "Kira Vale", "Deep House"), true);
            // The like is queued as an add-to-shortlist action for the server.
            Assert.Contains(ActionManager.GetActionsToConsumeRemotely(), a => a.Code == ActionCode.ActionAddToShortlist);

            // the program ends without closing (closing would send the queue), so the like is still
            // queued when it starts again
            firstRun.Killed = true;
            var secondRun = Start(folder);

            var queued = ActionManager.GetActionsToConsumeRemotely();
            // The start-up profile update has sent the queued like, so only the start-up event
            // itself is left queued.
            Assert.Equal(new List<ActionCode> { ActionCode.ActionCustomEvent }, queued.Select(a => a.Code).ToList());
            Assert.Equal(CustomEvent.ApplicationStartup.ToString(), queued[0].Data);
            // The in-app message comes back from the server with the start-up update.
            Assert.Equal("welcome-charts", secondRun.Logic.GetInAppMessage().MessageID);
        }

        [Fact]
        public void PopularTracksReachThePlaylist()
        {
            // A GUID in the genre keeps this test's likes apart from what earlier runs sent the
            // server.
            var genre = "Popular " + Guid.NewGuid().ToString("N");
            var everywhere = Track("Liked Everywhere", "Ostrander", genre);
            var once = Track("Liked Once", "Deltaform", genre);
            // The first run likes both tracks, the second only one, so one track has two likes and
            // the other one.
            foreach (var likes in new[] { new[] { everywhere, once }, new[] { everywhere } })
            {
                var run = Start(NewFolder());
                foreach (var track in likes)
                {
                    run.Logic.LikePlaylistTrack(track, true);
                }
                Close(run);
            }
            var listener = Start(NewFolder());

            listener.Logic.GetPopularTracks(new List<string> { genre });
            // GetPopularTracks works in the background, so the playlist is read only after the job
            // ends.
            listener.Session.WaitForJob();

            // The track liked by both runs is expected first.
            Assert.Equal(new[] { "Liked Everywhere", "Liked Once" }, listener.Added.Select(t => t.Title));
            Assert.Equal(2, listener.Logic.GetPlaylistArray().Count(t => t.Genres.Contains(genre)));
        }

        [Fact]
        public void DjChartTracksReachThePlaylist()
        {
            var run = Start(NewFolder());

            // The single option for the genre is taken; its key is the chart's display name and
            // its value is what GetTracksFromChart takes.
            var chart = run.Logic.GetDJChartOptions(new List<string> { "Drum and Bass" }).Cast<KeyValuePair<string, string>>().Single();
            run.Logic.GetTracksFromChart(chart.Value);
            run.Session.WaitForJob();

            Assert.Equal("Deltaform - Rollers Only (Drum and Bass)", chart.Key);
            // Titles are sorted before comparing, so the order the chart gives does not matter.
            Assert.Equal(new[] { "Night Bus (Original Mix)", "Sub Zero Transit (Original Mix)" }, run.Logic.GetPlaylistArray().Select(t => t.Title).OrderBy(t => t));
            Assert.All(run.Logic.GetPlaylistArray(), t => Assert.Equal("Beatport", t.Sources.Single().Source));
        }

        [Fact]
        public void SigningInGivesAProfileIdAndConnectsTheAccount()
        {
            var user = NewUser();
            var run = Start(NewFolder());
            var connectionChanges = 0;
            run.Logic.AccountConnectionStateChanged += () => connectionChanges++;

            Assert.True(SignIn(run, user));

            Assert.True(run.Logic.IsConnectedToFacebook(false));
            Assert.Equal(user + "@mail.example", run.Logic.GetUsersEmailAddress());
            // The id comes back as a string holding a number that is zero or more.
            Assert.True(int.Parse(run.Logic.GetRemoteProfileID()) >= 0);
            // Connecting raises AccountConnectionStateChanged once.
            Assert.Equal(1, connectionChanges);
            Assert.Contains(run.Session.Messages, m => m.StartsWith("Facebook connected: "));

            var sameUserElsewhere = Start(NewFolder());
            Assert.True(SignIn(sameUserElsewhere, user));
            // The same user signed in from another folder gets the same profile id; another user
            // gets a different one.
            Assert.Equal(run.Logic.GetRemoteProfileID(), sameUserElsewhere.Logic.GetRemoteProfileID());
            var otherUser = Start(NewFolder());
            Assert.True(SignIn(otherUser, NewUser()));
            Assert.NotEqual(run.Logic.GetRemoteProfileID(), otherUser.Logic.GetRemoteProfileID());
        }

        [Fact]
        public void ShortlistedTrackReachesTheOtherDeviceAfterAnAutoSyncPoll()
        {
            var user = NewUser();
            var laptopFolder = NewFolder();
            var desktopFolder = NewFolder();
            foreach (var folder in new[] { laptopFolder, desktopFolder })
            {
                var firstRun = Start(folder);
                SignIn(firstRun, user);
                Poll(firstRun, () => firstRun.Logic.ToggleAutoSyncState(MessageResult.No));
                Close(firstRun);
            }

            var laptop = Start(laptopFolder);
            laptop.Logic.LikePlaylistTrack(Track("Synced Across", "Ada Krell", "Techno"), true);
            // The like is a local change AutoSync still has to send.
            Assert.True(laptop.Logic.AutoSyncLocalChangesExist());
            Poll(laptop, laptop.Logic.DoAutoSync);
            Assert.False(laptop.Logic.AutoSyncLocalChangesExist());
            Close(laptop);

            var desktop = Start(desktopFolder);
            // Before its own poll, the desktop has not got the track from the laptop.
            Assert.DoesNotContain(desktop.Logic.GetShortlistArray(), t => t.Title == "Synced Across");
            Poll(desktop, desktop.Logic.DoAutoSync);

            Assert.Contains(desktop.Logic.GetShortlistArray(), t => t.Title == "Synced Across" && t.Artist == "Ada Krell");
            // Taking the synced track onto the shortlist raises TrackLikedEvent on the receiving
            // run.
            Assert.Contains(desktop.Liked, t => t.Title == "Synced Across");

            // switched off from the menu, AutoSync stops its timer; switched on again, starts it again
            var timer = (System.Timers.Timer)typeof(ApplicationLogic).GetField("_autoSyncTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(desktop.Logic);
            // SpinUntil checks for up to 30 seconds, as the timer is restarted after the poll
            // ends.
            Assert.True(SpinWait.SpinUntil(() => timer.Enabled && timer.AutoReset, TimeSpan.FromSeconds(30)));
            // Called with no argument, the toggle switches AutoSync off and returns false.
            Assert.False(desktop.Logic.ToggleAutoSyncState());
            Assert.False(timer.Enabled);
            Poll(desktop, () => desktop.Logic.ToggleAutoSyncState(MessageResult.No));
            Assert.True(SpinWait.SpinUntil(() => timer.Enabled && timer.AutoReset, TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void DevicesListShowsEachSignedInInstanceAndADeviceCanBeRemoved()
        {
            var user = NewUser();
            var phone = Start(NewFolder());
            SignIn(phone, user);
            var desktop = Start(NewFolder());
            SignIn(desktop, user);

            var devices = AccountDevices(desktop);
            // Devices come back most recently used first: the desktop, signed in last, before the
            // phone.
            Assert.Equal(new[] { desktop.Logic.GetAppInstanceID(), phone.Logic.GetAppInstanceID() }, devices.Select(d => d.ApplicationInstanceId));
            Assert.All(devices, d => Assert.StartsWith("Test", d.PlatformIdentifier));
            Assert.True(devices[0].LastUsed >= devices[1].LastUsed);

            // The first removal of the phone returns true, a second one for the same id false.
            Assert.True(desktop.Logic.RemoveDeviceFromAccount(phone.Logic.GetAppInstanceID()));
            Assert.Equal(new[] { desktop.Logic.GetAppInstanceID() }, AccountDevices(desktop).Select(d => d.ApplicationInstanceId));
            Assert.False(desktop.Logic.RemoveDeviceFromAccount(phone.Logic.GetAppInstanceID()));
        }

        [Fact]
        public void UpdateIsFoundAndDownloaded()
        {
            // a download that fails is not reported as downloaded
            var failed = Start(NewFolder());
            var failedDownloaded = new ManualResetEventSlim();
            // The update is noticed with the server reachable; the handler cuts it off before the
            // download starts.
            failed.Logic.NotifyUserOfUpdateEvent += () => _standIn.Reachable(false);
            failed.Logic.DownloadCompleteEvent += failedDownloaded.Set;
            Assert.True(failed.Logic.CheckForUpdates());
            // Five seconds with no DownloadCompleteEvent counts as the failed download not being
            // reported.
            Assert.False(failedDownloaded.Wait(TimeSpan.FromSeconds(5)));
            _standIn.Reachable(true);

            var run = Start(NewFolder());
            var notified = false;
            var downloaded = new ManualResetEventSlim();
            run.Logic.NotifyUserOfUpdateEvent += () => notified = true;
            run.Logic.DownloadCompleteEvent += downloaded.Set;

            Assert.True(run.Logic.CheckForUpdates());

            Assert.True(notified);
            Assert.True(downloaded.Wait(TimeSpan.FromSeconds(30)));
            Assert.StartsWith("Trackhunter 1.1.0.0 update package", File.ReadAllText(new TestEnvironmentSettings(run.Session.DataFolder).TempAppUpdateFilePath));
            // After the update has been found and downloaded, a second check on the same run
            // returns false.
            Assert.False(run.Logic.CheckForUpdates());
        }

        [Fact]
        public void UnreachableServerLeavesTheStartUpActionsAndTheAutoSyncChangesQueued()
        {
            var folder = NewFolder();
            var firstRun = Start(folder);
            SignIn(firstRun, NewUser());
            Poll(firstRun, () => firstRun.Logic.ToggleAutoSyncState(MessageResult.No));
            firstRun.Logic.LikePlaylistTrack(Track("Kept Back", "Juno Park", "Tech House"), true);
            // Cut off before Close, so closing cannot send the queued like to the server.
            _standIn.Reachable(false);
            Close(firstRun);

            var secondRun = Start(folder);
            // The start-up update also fails, so the like is still queued on the next start.
            Assert.Contains(ActionManager.GetActionsToConsumeRemotely(), a => a.Code == ActionCode.ActionAddToShortlist);

            Poll(secondRun, secondRun.Logic.DoAutoSync);
            Assert.Contains(secondRun.Session.Messages, m => m.EndsWith(": AutoSync can't reach the server at the moment, it will try again later"));
            Assert.True(secondRun.Logic.AutoSyncLocalChangesExist());

            _standIn.Reachable(true);
            // pressAgain, as the poll right after a failed one may find the timer not yet
            // restarted.
            Poll(secondRun, secondRun.Logic.DoAutoSync, true);
            Assert.False(secondRun.Logic.AutoSyncLocalChangesExist());
        }

        [Fact]
        public void TheChatUsersUnreadCountIsFetchedOnEveryStart()
        {
            var folder = NewFolder();
            var firstRun = Start(folder);
            // A fixed user name, as the fixture's data holds a chat user under this name with
            // three unread messages.
            SignIn(firstRun, "chatter");
            Close(firstRun);

            // the second start finds the chat user (api.xml: 3 unread) and keeps its id, the third knows it
            for (var start = 2; start <= 3; start++)
            {
                var run = Start(folder);
                Assert.Equal(3, run.Logic.GetUnreadChatMessagesCount());
                Close(run);
            }
        }

        #region The window's side

        /// <summary>
        /// One run of the program (AppSession), with what else the window would be shown.
        /// </summary>
        private class ProgramRun
        {
            /// <summary>
            /// The running program for one data folder; Logic reads its ApplicationLogic.
            /// </summary>
            public AppSession Session;
            public WebDialogSpec LastDialog;
            /// <summary>
            /// Set by Close once CloseApplication has returned true.
            /// </summary>
            public bool Closed;
            /// <summary>
            /// Set by a test for a run it leaves without closing; Dispose then leaves the session
            /// as it is.
            /// </summary>
            public bool Killed;
            public readonly List<DLL_Track> Added = new List<DLL_Track>();
            public readonly List<DLL_Track> Liked = new List<DLL_Track>();

            public ApplicationLogic Logic
            {
                get { return Session.App; }
            }
        }

        private ProgramRun Start(string folder)
        {
            // Handlers are hooked up before the run is handed back, so no dialog or playlist event
            // raised after Start is missed.
            var run = new ProgramRun { Session = new AppSession(folder) };
            run.Logic.OpenWebDialogEvent += spec => run.LastDialog = spec;
            run.Logic.TracksAddedToPlaylistEvent += tracks => run.Added.AddRange(tracks);
            run.Logic.TrackLikedEvent += track => run.Liked.Add(track);
            // Kept so Dispose can close any run a test leaves open.
            _runs.Add(run);
            return run;
        }

        private static void Close(ProgramRun run)
        {
            // A background job still running is waited for before closing.
            run.Session.WaitForJob();
            Assert.True(run.Logic.CloseApplication());
            run.Closed = true;
        }

        /// <summary>
        /// Connects as the window does: opens the sign-in dialog, signs in there as the user and
        /// hands the address the dialog ends on to LoginToFacebook.
        /// </summary>
        private static bool SignIn(ProgramRun run, string user)
        {
            // ConnectToFacebook raises OpenWebDialogEvent, which Start stored in LastDialog.
            run.Logic.ConnectToFacebook();
            Assert.Equal(WebDialogActions.FacebookLogin, run.LastDialog.Action);
            string page;
            using (var client = new WebClient())
            {
                // The user name is added to the dialog's address as a query parameter, standing in
                // for signing in on that page.
                page = client.DownloadString(run.LastDialog.URL + "&user=" + user);
            }
            // The href of the element with id continue is taken and HTML-decoded, turning &amp;
            // back into &; with no match the address is empty.
            var endAddress = WebUtility.HtmlDecode(Regex.Match(page, "id=\"continue\" href=\"([^\"]*)\"").Groups[1].Value);
            return run.Logic.LoginToFacebook(endAddress);
        }

        /// <summary>
        /// Does what starts an AutoSync poll and waits until the poll has finished.
        /// </summary>
        private static void Poll(ProgramRun run, System.Action startPoll, bool pressAgain = false)
        {
            run.Session.WaitForJob();
            var finished = new ManualResetEventSlim();
            // Subscribed before startPoll runs, so a poll that ends at once still sets the event.
            AutoSyncManager.AutoSyncPollFinishedEventHandler handler = finished.Set;
            ApplicationLogic.AutoSyncPollFinished += handler;
            try
            {
                startPoll();
                var deadline = DateTime.Now.AddSeconds(30);
                // Waits in one-second steps so a pressAgain retry can be made and the 30-second
                // deadline checked between them.
                while (!finished.Wait(TimeSpan.FromSeconds(1)))
                {
                    Assert.True(DateTime.Now < deadline, "the AutoSync poll did not finish");
                    // Right after a poll, DoAutoSync finds the timer not yet restarted and does
                    // nothing, so the user presses "sync now" again.
                    if (pressAgain && !run.Logic.AutoSyncPollInProgress())
                    {
                        startPoll();
                    }
                }
            }
            finally
            {
                // The event is static, so the handler is removed or it would stay hooked up into
                // later tests.
                ApplicationLogic.AutoSyncPollFinished -= handler;
            }
        }

        private static List<ProfileDevicesDataModel> AccountDevices(ProgramRun run)
        {
            List<ProfileDevicesDataModel> devices = null;
            var ended = new ManualResetEventSlim();
            // The list arrives through an event; the handler stores it and releases the wait.
            ApplicationLogic.GetAccountDevicesEndedEventHandler handler = (code, list) =>
            {
                devices = list;
                ended.Set();
            };
            run.Logic.GetAccountDevicesEndedEvent += handler;
            run.Logic.GetAccountDevices();
            // Fails if no result arrives within 30 seconds; the handler is removed only after a
            // result.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            run.Logic.GetAccountDevicesEndedEvent -= handler;
            return devices;
        }

        private static DLL_Track Track(string title, string artist, string genre)
        {
            // Released two days ago, with one price and one source on the same store.
            var track = new DLL_Track(title, artist, null, "Test Label", new[] { genre }, DateTime.Today.AddDays(-2),
                "http://geo-samples.beatport.example/track/700101.LOFI.mp3", null);
            track.AddPrice("Beatport", "USD", 1.72);
            track.AddSource("Beatport", "http://www.beatport.example/track/test/700101");
            return track;
        }

        private static string NewUser()
        {
            // Ten hex characters of a new GUID make a user name no earlier test has sent the
            // server.
            return "user" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ServerTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Recorded so Dispose deletes the folder after the test.
            _folders.Add(folder);
            return folder;
        }

        #endregion
    }
}
