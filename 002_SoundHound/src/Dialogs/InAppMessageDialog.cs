using System;
using System.Drawing;
using System.Windows.Forms;
using APICommon.InAppMessaging;
using Core;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// Shows an in-app message's page with its action buttons. An action button opens its address
    /// in the system browser and marks the message acted on; closing the dialog otherwise marks it
    /// read.
    /// </summary>
    public class InAppMessageDialog : Form
    {
        private readonly ApplicationLogic _applicationLogic;
        private readonly InAppMessage _message;
        private bool _actionTaken;

        public InAppMessageDialog(ApplicationLogic applicationLogic, InAppMessage message)
        {
            _applicationLogic = applicationLogic;
            _message = message;

            var urlLinkLabel = new LinkLabel();
            urlLinkLabel.Name = "urlLinkLabel";
            urlLinkLabel.Dock = DockStyle.Top;
            urlLinkLabel.Height = 24;
            urlLinkLabel.TextAlign = ContentAlignment.MiddleLeft;
            urlLinkLabel.Text = message.Url;
            urlLinkLabel.LinkClicked += (sender, e) => MainGUI.OpenUrlInBrowser(message.Url);

            var webBrowser = new WebBrowser();
            webBrowser.Name = "webBrowser";
            webBrowser.Dock = DockStyle.Fill;
            webBrowser.ScriptErrorsSuppressed = true;

            var closeButton = new Button();
            closeButton.Name = "closeButton";
            closeButton.Text = "Close";
            closeButton.AutoSize = true;
            closeButton.DialogResult = DialogResult.Cancel;

            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = 36;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Controls.Add(closeButton);

            if (message.ActionButtons != null)
            {
                foreach (var actionButton in message.ActionButtons)
                {
                    var button = new Button();
                    button.Text = actionButton.Label;
                    button.AutoSize = true;
                    var action = actionButton;
                    button.Click += (sender, e) => TakeAction(action);
                    buttonPanel.Controls.Add(button);
                }
            }

            Name = "InAppMessageDialog";
            Text = "Message";
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            CancelButton = closeButton;
            Controls.Add(webBrowser);
            Controls.Add(urlLinkLabel);
            Controls.Add(buttonPanel);

            Load += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(message.Url))
                {
                    webBrowser.Navigate(message.Url);
                }
            };
            FormClosed += (sender, e) =>
            {
                if (!_actionTaken)
                {
                    _applicationLogic.MarkInAppMessageRead(_message);
                }
            };
        }

        private void TakeAction(InAppMessageActionButton actionButton)
        {
            _actionTaken = true;
            _applicationLogic.MarkInAppMessageActionTaken(_message, actionButton.Label);
            MainGUI.OpenUrlInBrowser(actionButton.Url);
            Close();
        }
    }
}
