using System.Drawing;
using System.Windows.Forms;
using SoundHound.Properties;

namespace SoundHound
{
    /// <summary>
    /// The window shown while the program loads: the splash image with ApplicationLogic's load
    /// messages beneath it. It lives on the UI thread, which is busy loading, so each message
    /// repaints it at once; MainGUI closes it once its window is shown.
    /// </summary>
    public class SplashScreen : Form
    {
        private static SplashScreen _screen;

        private readonly Label _messageLabel;

        private SplashScreen()
        {
            var background = Resources.SplashBackground;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackgroundImage = background;
            ClientSize = background.Size;

            _messageLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                BackColor = Color.Black,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Starting.."
            };
            Controls.Add(_messageLabel);
        }

        public static void ShowScreen()
        {
            _screen = new SplashScreen();
            _screen.Show();
            _screen.Refresh();
            _screen._messageLabel.Refresh();
        }

        public static void ShowMessage(string message)
        {
            if (_screen == null)
                return;

            _screen._messageLabel.Text = message;
            _screen._messageLabel.Refresh();
        }

        public static void CloseScreen()
        {
            if (_screen == null)
                return;

            _screen.Close();
            _screen = null;
        }
    }
}
