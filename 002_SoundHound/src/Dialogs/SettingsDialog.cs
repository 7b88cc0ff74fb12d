using System;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// The settings ApplicationLogic lets the user change: the player's and fast listen's skip
    /// amounts, fast listen's delay and skipping, the stores and genres in use, the proxy and
    /// debug mode. OK sets and saves them.
    /// </summary>
    public class SettingsDialog : Form
    {
        private readonly ApplicationLogic _applicationLogic;
        private readonly SerializableDictionary<String, SerializableDictionary<String, Boolean>> _datasourceSettings;
        private readonly SerializableDictionary<String, SerializableDictionary<String, Boolean>> _supressedGenres;
        private readonly NumericUpDown _playerSkipUpDown = new NumericUpDown();
        private readonly NumericUpDown _fastListenSkipUpDown = new NumericUpDown();
        private readonly NumericUpDown _fastListenDelayUpDown = new NumericUpDown();
        private readonly CheckBox _skipSameArtistCheckBox = new CheckBox();
        private readonly CheckBox _skipSameMixCheckBox = new CheckBox();
        private readonly CheckedListBox _datasourceSettingsListBox = new CheckedListBox();
        private readonly CheckedListBox _genresListBox = new CheckedListBox();
        private readonly CheckBox _useProxyCheckBox = new CheckBox();
        private readonly TextBox _proxyAddressTextBox = new TextBox();
        private readonly TextBox _proxyUsernameTextBox = new TextBox();
        private readonly TextBox _proxyPasswordTextBox = new TextBox();
        private readonly CheckBox _debugCheckBox = new CheckBox();

        public SettingsDialog(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
            _datasourceSettings = applicationLogic.GetDatasourceSettings();
            _supressedGenres = applicationLogic.GetSupressedGenresState();
            var settings = applicationLogic.GetApplicationSettings();

            Text = "Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(560, 470);

            AddLabel("Player skip (%)", 10, 12);
            SetUpNumber(_playerSkipUpDown, 200, 10, 1, 90, settings.iPlayerSkipPercent);
            AddLabel("Fast listen skip (%)", 10, 40);
            SetUpNumber(_fastListenSkipUpDown, 200, 38, 1, 90, settings.iFastPreviewSkipPercent);
            AddLabel("Fast listen delay (seconds)", 10, 68);
            SetUpNumber(_fastListenDelayUpDown, 200, 66, 1, 600, settings.iFastPreviewSeconds);
            SetUpCheckBox(_skipSameArtistCheckBox, "Fast listen skips tracks by the same artist", 10, 94, settings.bMediaPlayerSkipTracksBySameArtist);
            SetUpCheckBox(_skipSameMixCheckBox, "Fast listen skips mixes of the same track", 10, 118, settings.bMediaPlayerSkipMixesOfSameTrack);

            AddLabel("Stores", 10, 146);
            _datasourceSettingsListBox.SetBounds(10, 164, 265, 180);
            _datasourceSettingsListBox.CheckOnClick = true;
            foreach (var store in _datasourceSettings)
            {
                foreach (var setting in store.Value)
                {
                    _datasourceSettingsListBox.Items.Add(new DropDownOption(store.Key + ": " + setting.Key, store.Key + "\n" + setting.Key), setting.Value);
                }
            }

            AddLabel("Genres in use", 285, 146);
            _genresListBox.SetBounds(285, 164, 265, 180);
            _genresListBox.CheckOnClick = true;
            foreach (var store in _supressedGenres)
            {
                foreach (var genre in store.Value)
                {
                    _genresListBox.Items.Add(new DropDownOption(store.Key + ": " + genre.Key, store.Key + "\n" + genre.Key), !genre.Value);
                }
            }

            SetUpCheckBox(_useProxyCheckBox, "Use a proxy", 10, 352, settings.UseProxy);
            AddLabel("Address", 10, 380);
            _proxyAddressTextBox.SetBounds(70, 377, 200, 21);
            _proxyAddressTextBox.Text = settings.ProxyAddress;
            AddLabel("User, password", 285, 380);
            _proxyUsernameTextBox.SetBounds(380, 377, 80, 21);
            _proxyUsernameTextBox.Text = settings.ProxyUsername;
            _proxyPasswordTextBox.SetBounds(465, 377, 85, 21);
            _proxyPasswordTextBox.UseSystemPasswordChar = true;
            _proxyPasswordTextBox.Text = settings.ProxyPassword;
            SetUpCheckBox(_debugCheckBox, "Debug mode", 10, 408, applicationLogic.DebuggingModeEnabled());

            var okButton = new Button { Text = "OK" };
            okButton.SetBounds(390, 437, 75, 25);
            okButton.Click += OkButtonClick;
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancelButton.SetBounds(475, 437, 75, 25);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            Controls.AddRange(new Control[]
            {
                _playerSkipUpDown, _fastListenSkipUpDown, _fastListenDelayUpDown, _datasourceSettingsListBox,
                _genresListBox, _proxyAddressTextBox, _proxyUsernameTextBox, _proxyPasswordTextBox, okButton, cancelButton
            });
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            _applicationLogic.SetPlayerButtonSkipAmount((int)_playerSkipUpDown.Value);
            _applicationLogic.SetFastListenSkipAmount((int)_fastListenSkipUpDown.Value);
            _applicationLogic.SetFastListenSkipDelay((int)_fastListenDelayUpDown.Value);
            _applicationLogic.UpdateFastListenInterval(1000.0 * (int)_fastListenDelayUpDown.Value);
            _applicationLogic.SetFastListenSkipTracksBySameArtist(_skipSameArtistCheckBox.Checked);
            _applicationLogic.SetFastListenSkipMixesOfSameTrack(_skipSameMixCheckBox.Checked);

            for (var i = 0; i < _datasourceSettingsListBox.Items.Count; i++)
            {
                var keys = ((DropDownOption)_datasourceSettingsListBox.Items[i]).Value.Split('\n');
                _datasourceSettings[keys[0]][keys[1]] = _datasourceSettingsListBox.GetItemChecked(i);
            }
            for (var i = 0; i < _genresListBox.Items.Count; i++)
            {
                var keys = ((DropDownOption)_genresListBox.Items[i]).Value.Split('\n');
                _supressedGenres[keys[0]][keys[1]] = !_genresListBox.GetItemChecked(i);
            }
            _applicationLogic.SetDatasourceUserSettings(_datasourceSettings, _supressedGenres);

            var settings = _applicationLogic.GetApplicationSettings();
            settings.UseProxy = _useProxyCheckBox.Checked;
            settings.ProxyAddress = _proxyAddressTextBox.Text;
            settings.ProxyUsername = _proxyUsernameTextBox.Text;
            settings.ProxyPassword = _proxyPasswordTextBox.Text;
            _applicationLogic.SetAndSaveApplicationSettings(settings);
            _applicationLogic.SetupProxy();
            _applicationLogic.SetDebugging(_debugCheckBox.Checked);

            DialogResult = DialogResult.OK;
        }

        private void SetUpNumber(NumericUpDown upDown, int x, int y, int minimum, int maximum, int value)
        {
            upDown.SetBounds(x, y, 70, 21);
            upDown.Minimum = minimum;
            upDown.Maximum = maximum;
            upDown.Value = Math.Max(minimum, Math.Min(maximum, value));
        }

        private void SetUpCheckBox(CheckBox checkBox, String text, int x, int y, bool isChecked)
        {
            checkBox.Text = text;
            checkBox.AutoSize = true;
            checkBox.Location = new System.Drawing.Point(x, y);
            checkBox.Checked = isChecked;
            Controls.Add(checkBox);
        }

        private void AddLabel(String text, int x, int y)
        {
            var label = new Label { Text = text, AutoSize = true };
            label.Location = new System.Drawing.Point(x, y);
            Controls.Add(label);
        }
    }
}
