using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Core;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// The first-run set-up: the stores and genres to fetch from, the recording quality and how
    /// far back the first fetch goes. OK hands the choices to ApplyChoices.
    /// </summary>
    public class SetUpDialog : Form
    {
        private readonly ApplicationLogic _applicationLogic;
        private readonly Dictionary<String, TimeSpan> _timespanOptions;
        private readonly CheckedListBox _storesListBox = new CheckedListBox();
        private readonly CheckedListBox _genresListBox = new CheckedListBox();
        private readonly ComboBox _qualityComboBox = new ComboBox();
        private readonly ComboBox _timespanComboBox = new ComboBox();
        private readonly Button _okButton = new Button();

        public SetUpDialog(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
            _timespanOptions = applicationLogic.GetInitialFetchTimespanOptions();
            var settings = applicationLogic.GetApplicationSettings();

            Text = "Set-up";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(440, 360);

            AddLabel("Stores", 10, 10);
            _storesListBox.SetBounds(10, 30, 200, 220);
            _storesListBox.CheckOnClick = true;
            var supressedGenres = applicationLogic.GetSupressedGenresState();
            foreach (var store in applicationLogic.GetAvailableDatasourceNames())
            {
                _storesListBox.Items.Add(new DropDownOption(store.Value, store.Key), supressedGenres[store.Key].ContainsValue(false));
            }
            _storesListBox.ItemCheck += (s, e) => BeginInvoke(new MethodInvoker(() => FillGenres(CheckedValues(_genresListBox))));

            AddLabel("Genres", 230, 10);
            _genresListBox.SetBounds(230, 30, 200, 220);
            _genresListBox.CheckOnClick = true;
            FillGenres(CheckedValues(_storesListBox).SelectMany(store => supressedGenres[store]).Where(genre => !genre.Value)
                .Select(genre => applicationLogic.GetNormalisedGenreName(genre.Key)).ToList());

            AddLabel("Recording quality", 10, 262);
            _qualityComboBox.SetBounds(140, 260, 200, 21);
            _qualityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var quality in applicationLogic.GetRecordingQualityOptions())
            {
                _qualityComboBox.Items.Add(new DropDownOption(quality.Key, quality.Value));
            }
            _qualityComboBox.SelectedIndex = 0;
            GUIHelper.SelectAppropriateComboBoxOption(_qualityComboBox, settings.bPreferredFormatIsLossless ? "lossless" : "lossy");

            AddLabel("First fetch goes back", 10, 292);
            _timespanComboBox.SetBounds(140, 290, 200, 21);
            _timespanComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var timespan in _timespanOptions)
            {
                _timespanComboBox.Items.Add(new DropDownOption(timespan.Key, timespan.Key));
            }
            _timespanComboBox.SelectedIndex = 0;
            GUIHelper.SelectAppropriateComboBoxOption(_timespanComboBox,
                _timespanOptions.FirstOrDefault(option => option.Value == settings.DefaultFetchTimespan).Key ?? "");

            _okButton.Text = "OK";
            _okButton.SetBounds(355, 325, 75, 25);
            _okButton.Click += OkButtonClick;
            AcceptButton = _okButton;

            Controls.AddRange(new Control[] { _storesListBox, _genresListBox, _qualityComboBox, _timespanComboBox, _okButton });
        }

        /// <summary>
        /// The choices reach ApplicationLogic's settings: the stores and genres, the format, the
        /// first fetch's timespan, and that the program has run.
        /// </summary>
        public static void ApplyChoices(ApplicationLogic applicationLogic, List<String> storeNames, List<String> genres, String recordingQuality, TimeSpan fetchTimespan)
        {
            applicationLogic.SetApplicationRunBefore(true);
            applicationLogic.SetPreferredDatasourceGenres(storeNames, genres);
            applicationLogic.SetPreferredMusicFormat(recordingQuality);
            applicationLogic.SetPreferredFetchTimespan(fetchTimespan);
        }

        private void FillGenres(List<String> checkedGenres)
        {
            _genresListBox.BeginUpdate();
            _genresListBox.Items.Clear();
            foreach (var genre in _applicationLogic.GetAvailableGenresForSpecifiedDatasources(CheckedValues(_storesListBox)))
            {
                _genresListBox.Items.Add(genre, checkedGenres.Contains(genre));
            }
            _genresListBox.EndUpdate();
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            ApplyChoices(
                _applicationLogic,
                CheckedValues(_storesListBox),
                CheckedValues(_genresListBox),
                ((DropDownOption)_qualityComboBox.SelectedItem).Value,
                _timespanOptions[((DropDownOption)_timespanComboBox.SelectedItem).Value]);
            DialogResult = DialogResult.OK;
        }

        private static List<String> CheckedValues(CheckedListBox listBox)
        {
            return listBox.CheckedItems.Cast<object>()
                .Select(item => item is DropDownOption ? ((DropDownOption)item).Value : item.ToString())
                .ToList();
        }

        private void AddLabel(String text, int x, int y)
        {
            var label = new Label { Text = text, AutoSize = true };
            label.Location = new System.Drawing.Point(x, y);
            Controls.Add(label);
        }
    }
}
