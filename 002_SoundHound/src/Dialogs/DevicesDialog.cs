using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Devices;
using Core;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// The devices of the user's account (GetAccountDevices, answered by GetAccountDevicesEndedEvent
    /// on another thread), with removing the selected one.
    /// </summary>
    public class DevicesDialog : Form
    {
        private delegate void ShowDevicesCallback(int responseCode, List<ProfileDevicesDataModel> devices);

        private readonly ApplicationLogic _applicationLogic;
        private readonly ListView _devicesListView;
        private readonly Label _statusLabel;
        private readonly Button _removeButton;

        public DevicesDialog(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;

            _devicesListView = new ListView();
            _devicesListView.Name = "devicesListView";
            _devicesListView.Dock = DockStyle.Fill;
            _devicesListView.View = View.Details;
            _devicesListView.FullRowSelect = true;
            _devicesListView.HideSelection = false;
            _devicesListView.MultiSelect = false;
            _devicesListView.Columns.Add("Device", 260);
            _devicesListView.Columns.Add("Platform", 160);
            _devicesListView.Columns.Add("Last used", 140);

            _statusLabel = new Label();
            _statusLabel.Name = "statusLabel";
            _statusLabel.Dock = DockStyle.Top;
            _statusLabel.Height = 24;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

            _removeButton = new Button();
            _removeButton.Name = "removeButton";
            _removeButton.Text = "Remove device";
            _removeButton.AutoSize = true;
            _removeButton.Click += RemoveButtonClick;

            var refreshButton = new Button();
            refreshButton.Name = "refreshButton";
            refreshButton.Text = "Refresh";
            refreshButton.AutoSize = true;
            refreshButton.Click += (sender, e) => RefreshDevices();

            var closeButton = new Button();
            closeButton.Name = "closeButton";
            closeButton.Text = "Close";
            closeButton.AutoSize = true;
            closeButton.DialogResult = DialogResult.Cancel;

            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = 36;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Controls.AddRange(new Control[] { closeButton, refreshButton, _removeButton });

            Name = "DevicesDialog";
            Text = "Devices of " + applicationLogic.GetAutoSyncProfileFriendlyName();
            ClientSize = new Size(580, 300);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            CancelButton = closeButton;
            Controls.Add(_devicesListView);
            Controls.Add(_statusLabel);
            Controls.Add(buttonPanel);

            Load += (sender, e) =>
            {
                _applicationLogic.GetAccountDevicesEndedEvent += ShowDevices;
                RefreshDevices();
            };
            FormClosed += (sender, e) => _applicationLogic.GetAccountDevicesEndedEvent -= ShowDevices;
        }

        private void RefreshDevices()
        {
            _removeButton.Enabled = false;

            if (!_applicationLogic.IsConnectedToFacebook(false))
            {
                _statusLabel.Text = "Connect your account to see its devices.";
                return;
            }

            _statusLabel.Text = "Getting the devices..";
            _applicationLogic.GetAccountDevices();
        }

        private void ShowDevices(int responseCode, List<ProfileDevicesDataModel> devices)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new ShowDevicesCallback(ShowDevices), responseCode, devices);
                return;
            }

            _devicesListView.BeginUpdate();
            _devicesListView.Items.Clear();
            foreach (var device in devices)
            {
                var name = device.ApplicationInstanceId == _applicationLogic.GetAppInstanceID()
                    ? device.ApplicationInstanceId + " (this device)"
                    : device.ApplicationInstanceId;
                var item = new ListViewItem(new[] { name, device.PlatformIdentifier, device.LastUsed.ToString("g") });
                item.Tag = device;
                _devicesListView.Items.Add(item);
            }
            _devicesListView.EndUpdate();

            _statusLabel.Text = responseCode == 200
                ? devices.Count + " device(s)"
                : "The devices could not be fetched (" + responseCode + ")";
            _removeButton.Enabled = devices.Count > 0;
        }

        private void RemoveButtonClick(object sender, EventArgs e)
        {
            if (_devicesListView.SelectedItems.Count == 0)
            {
                _statusLabel.Text = "Select the device to remove.";
                return;
            }

            var device = (ProfileDevicesDataModel)_devicesListView.SelectedItems[0].Tag;

            if (_applicationLogic.RemoveDeviceFromAccount(device.ApplicationInstanceId))
            {
                RefreshDevices();
            }
            else
            {
                _statusLabel.Text = "The device could not be removed.";
            }
        }
    }
}
