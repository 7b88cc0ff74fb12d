/*
 * Starts the application after making sure only one copy runs, detected through a named system
 * mutex. Passing "debug" as the first argument turns on debug mode for the main form. Handlers for
 * unhandled exceptions on any thread and on the UI thread both route to HandleUncaughtException
 * and then exit with code 1. After that, the splash screen is shown and MainGUI runs its message
 * loop. A startup failure whose message contains a specific code gets a dependency explanation,
 * and Main then returns normally.
 */
using Core;
using System;
using System.Threading;
using System.Windows.Forms;

namespace SoundHound
{
    internal static class Program
    {
        #region Methods
        [STAThread]
        static void Main(string[] arguments)
        {
          bool onlyInstance;	
          // onlyInstance comes back false when another process already holds a mutex with this
          // name, so the second copy warns the user and returns.
          Mutex mutex = new Mutex(true, @"Trackhunter", out onlyInstance);
          if (!onlyInstance)
          {
            GUIHelper.ShowUnboundMessage("Trackhunter problem", "Trackhunter is already running", MessageType.Warning, MessageButtons.OK);
            return;
          }

          bool debug = false;
          // Only the first argument is checked, and case-insensitively, so "Debug" or "DEBUG" also
          // set the flag passed to MainGUI.
          if (arguments.Length > 0 && arguments[0].ToLower().Equals("debug")) 
          {	
						GUIHelper.ShowUnboundMessage("Trackhunter", "Starting in debug mode", MessageType.Warning, MessageButtons.OK);
						debug = true;
          }
            
            // Catches exceptions on any thread that nothing else handled, so every such crash ends
            // with exit code 1.
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
            {
                HandleUncaughtException((Exception)args.ExceptionObject);
                System.Environment.Exit(1);
            };

            try
            {
                // Subscribed before Application.Run so that exceptions escaping the UI message
                // loop reach this handler.
                Application.ThreadException += new ThreadExceptionEventHandler(ApplicationThreadException);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                SplashScreen.ShowScreen();
                Application.Run(new MainGUI(debug));
            }
            catch (Exception e)
            {
                // Closed first so the splash does not stay on screen behind the error dialog.
                SplashScreen.CloseScreen();
                if (e.Message.Contains("0x80040154"))
                {
                    GUIHelper.ShowMessage("Trackhunter is missing a dependency", "The most common reason for this is that Windows Media Player is not installed or may be corrupt.\n\nAt this time Trackhunter on Windows needs Windows Media Player to be installed so please install Windows Media Player if you wish to use Trackhunter.\n\nHowever, if Windows Media Player is installed and working correctly then please contact support@musicapp.example and quote this error:\n\n" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(e, false) + "]", MessageType.Error, MessageButtons.OK);
                }
                else
                {
                    HandleUncaughtException(e);
                    System.Environment.Exit(1);
                }
            }

            // Keeps the mutex reachable until Main ends. Without this, the garbage collector could
            // reclaim it during Application.Run, freeing the name and letting a second instance
            // start.
            GC.KeepAlive(mutex);
        }
        
        private static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            HandleUncaughtException(e.Exception);
            System.Environment.Exit(1);
        }
        
        private static void HandleUncaughtException(Exception uncaughtException)
        {
        }
        #endregion
    }
}
