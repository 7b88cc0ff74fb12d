using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Core;
using SoundHound;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the program's window as a user would meet it: under Xvfb (started here when no
    /// DISPLAY is set), with a temporary data folder, the web stand-in as the proxy of every fetch
    /// and the WMPLib stand-in as the player. Message boxes are answered Yes or OK.
    /// </summary>
    public class MainGUITests
    {
        [Fact]
        public void GetLatestFillsThePlaylistAndTheNextTrackShortcutMovesThePlayingMark()
        {
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Picks the first display number from 90 up that has neither a lock file nor a
                // socket, so if :90 is in use the server gets :91.
                var display = 90;
                while (File.Exists("/tmp/.X" + display + "-lock") || File.Exists("/tmp/.X11-unix/X" + display))
                {
                    display++;
                }
                // The server ends once this process has gone: ending it earlier would end this
                // process too, as Windows Forms keeps its connection.
                var script = "Xvfb :" + display + " -screen 0 1280x800x24 >/dev/null 2>&1 & x=$!; " +
                             "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x";
                // The shell's output goes to /dev/null, so the shell and the server hold no pipe
                // to this process.
                Process.Start(new ProcessStartInfo("sh", "-c '(" + script + ") >/dev/null 2>&1'") { UseShellExecute = false });
                // Windows Forms connects to the display when the window is created, so the test
                // holds back until the server's socket exists.
                while (!File.Exists("/tmp/.X11-unix/X" + display))
                {
                    Thread.Sleep(100);
                }
                Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            }

            var standIn = new StandInFixture();
            // A new, unique folder makes this run a first start of the program.
            var dataFolder = Path.Combine(Path.GetTempPath(), "soundhound-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(EnvironmentSettings.DataFolderVariable, dataFolder);

            MainGUI gui = null;
            Exception uiFailure = null;
            // The answerer waits on created so that it never reads gui before the window object
            // exists.
            var created = new ManualResetEvent(false);
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                try
                {
                    // the user's region gives the currency prices are shown in; the region is
                    // cached for the process, so it is cleared here and again at the end
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
                    CultureInfo.CurrentCulture.ClearCachedData();
                    gui = new MainGUI(false);
                    gui.Shown += (sender, args) => shown.Set();
                    created.Set();
                    Application.Run(gui);
                }
                catch (Exception e)
                {
                    uiFailure = e;
                    // This is also set on failure, so the wait below ends at once and the
                    // assertion reports the exception.
                    shown.Set();
                }
            });
            // Windows Forms needs an STA thread, and a background thread cannot keep the test
            // process alive if the window hangs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();

            var answering = true;
            var answerer = new Thread(() =>
            {
                created.WaitOne();
                while (answering)
                {
                    AnswerMessageBoxes(gui);
                    Thread.Sleep(200);
                }
            }) { IsBackground = true };
            answerer.Start();

            try
            {
                Assert.True(shown.WaitOne(120000), "the window was not shown");
                Assert.Null(uiFailure);

                // ApplicationLogic is read from the window's private field, so the test drives the
                // same instance the window uses.
                var logic = (ApplicationLogic)typeof(MainGUI).GetField("_applicationLogic", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gui);
                var playlist = OnUi(gui, () => (ListView)gui.Controls.Find("playlistListView", true)[0]);

                // the first start migrates the storage and loads the lists in background jobs
                Assert.True(WaitForNoJob(), "the start-up jobs did not end");

                OnUi(gui, () =>
                {
                    var getLatest = gui.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                        .SelectMany(menu => menu.DropDownItems.OfType<ToolStripItem>())
                        .First(item => item.Name == "getLatestMenuItem");
                    logic.SetPreferredDatasourceGenres(new List<string> { "HtmlStore" }, new List<string> { "House" });
                    logic.NewFeedbackSent();
                    getLatest.PerformClick();
                    return 0;
                });
                // The ListView is read on the UI thread at every poll because its items belong to
                // that thread.
                Assert.True(WaitFor(() => OnUi(gui, () => playlist.Items.Count) > 0), "get-latest put no track on the playlist");

                // The first press must mark some row playing, and the second must move the mark to
                // a different row.
                PressKeys(gui, Keys.Control | Keys.Right);
                var first = -1;
                Assert.True(WaitFor(() => (first = PlayingIndex(gui, playlist)) >= 0), "no track is marked playing");

                PressKeys(gui, Keys.Control | Keys.Right);
                var second = -1;
                Assert.True(WaitFor(() => (second = PlayingIndex(gui, playlist)) >= 0 && second != first), "the playing mark did not move");
            }
            finally
            {
                if (gui != null && uiFailure == null)
                {
                    // neither a window under a message box nor one running a job closes
                    WaitForNoJob();
                    // This waits for every answered message box to close, leaving only the main
                    // form.
                    WaitFor(() => OnUi(gui, () => Application.OpenForms.Count) == 1);
                    // BeginInvoke queues the close on the UI thread, and Join then lets the
                    // message loop end.
                    gui.BeginInvoke(new Action(gui.Close));
                    ui.Join(60000);
                }
                answering = false;
                standIn.Dispose();
                CultureInfo.CurrentCulture.ClearCachedData();
                // Only an IOException is ignored here; any other error from the delete still fails
                // the test.
                try { Directory.Delete(dataFolder, true); } catch (IOException) { }
            }
        }

        private static int PlayingIndex(MainGUI gui, ListView list)
        {
            // The index is -1 while no row has the text Playing.
            return OnUi(gui, () => list.Items.Cast<ListViewItem>().ToList().FindIndex(item => item.Text == "Playing"));
        }

        /// <summary>
        /// Hands the keys to the window as the keyboard would, through its command-key processing.
        /// </summary>
        private static void PressKeys(MainGUI gui, Keys keys)
        {
            var processCmdKey = typeof(MainGUI).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
            // The command key goes through the window's own ProcessCmdKey with an empty Message,
            // and BeginInvoke means the test does not wait for it.
            gui.BeginInvoke(new Action(() => processCmdKey.Invoke(gui, new object[] { new Message(), keys })));
        }

        private static void AnswerMessageBoxes(MainGUI gui)
        {
            try
            {
                gui.Invoke(new Action(() =>
                {
                    // A snapshot of the open forms is taken first because clicking a button can
                    // close its form and change Application.OpenForms.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != gui).ToList())
                    {
                        var button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Contains("Yes") || b.Text.Contains("OK"));
                        if (button != null)
                        {
                            button.PerformClick();
                        }
                    }
                }));
            }
            catch (Exception)
            {
                // the window is closing
            }
        }

        private static T OnUi<T>(Control control, Func<T> function)
        {
            // Invoke blocks until the function has run on the control's thread, then returns its
            // boxed result.
            return (T)control.Invoke(function);
        }

        private static bool WaitForNoJob()
        {
            // Each busy poll resets the start of the quiet time. For example, a job seen at 0.4 s
            // gives true at about 2.45 s.
            var idleSince = DateTime.Now;
            return WaitFor(() =>
            {
                if (BackgroundJobManager.IsProcessing(false))
                    idleSince = DateTime.Now;
                return DateTime.Now - idleSince > TimeSpan.FromSeconds(2);
            });
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // The condition is checked before each 50 ms sleep, and false comes back once 120
            // seconds have passed.
            var until = DateTime.Now.AddSeconds(120);
            while (DateTime.Now < until)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
