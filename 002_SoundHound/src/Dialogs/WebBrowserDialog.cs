using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Core;
using Core.WebDialog;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// Shows the page of a WebDialogSpec: its URL opened with its post data and headers. The
    /// Facebook sign-in and sign-out dialogs report their navigations to ApplicationLogic and close
    /// once it has them; the share, newsletter and feedback dialogs only show the page.
    /// </summary>
    public class WebBrowserDialog : Form
    {
        private readonly ApplicationLogic _applicationLogic;
        private readonly WebDialogSpec _webDialogSpec;
        private readonly WebBrowser _webBrowser;
        private int _navigationCount;

        public WebBrowserDialog(ApplicationLogic applicationLogic, WebDialogSpec webDialogSpec)
        {
            _applicationLogic = applicationLogic;
            _webDialogSpec = webDialogSpec;

            _webBrowser = new WebBrowser();
            _webBrowser.Name = "webBrowser";
            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.ScriptErrorsSuppressed = true;
            _webBrowser.Navigated += WebBrowserNavigated;

            Name = "WebBrowserDialog";
            Text = webDialogSpec.Title ?? "";
            ClientSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Controls.Add(_webBrowser);
            Load += WebBrowserDialogLoad;
            FormClosed += WebBrowserDialogFormClosed;
        }

        private void WebBrowserDialogLoad(object sender, EventArgs e)
        {
            var postData = String.IsNullOrEmpty(_webDialogSpec.PostData) ? null : Encoding.UTF8.GetBytes(_webDialogSpec.PostData);

            // the browser wants each header line ended with CR LF
            var headers = String.IsNullOrEmpty(_webDialogSpec.Headers)
                ? null
                : String.Join("\r\n", _webDialogSpec.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) + "\r\n";

            _webBrowser.Navigate(new Uri(_webDialogSpec.URL), null, postData, headers);
        }

        private void WebBrowserNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            _navigationCount++;
            var url = e.Url.AbsoluteUri;

            switch (_webDialogSpec.Action)
            {
                case WebDialogActions.FacebookLogin:
                    if (_applicationLogic.URLIsFacebookCancelLoginUrl(url) || _applicationLogic.LoginToFacebook(url))
                    {
                        Close();
                    }
                    break;
                case WebDialogActions.FacebookLogout:
                    // the sign-out page moves on once the user is signed out
                    if (e.Url.AbsolutePath != new Uri(_webDialogSpec.URL).AbsolutePath)
                    {
                        _applicationLogic.PerformFacebookDisconnect(url);
                        Close();
                    }
                    break;
            }
        }

        private void WebBrowserDialogFormClosed(object sender, FormClosedEventArgs e)
        {
            // the feedback page moved on, so its form was sent
            if (_webDialogSpec.Action == WebDialogActions.SendFeedback && _navigationCount > 1)
            {
                _applicationLogic.NewFeedbackSent();
            }
        }
    }
}
