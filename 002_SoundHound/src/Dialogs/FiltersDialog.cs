using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// The filter list: shows ApplicationLogic's filters and adds, changes and removes them. A
    /// change replaces the filter of the same field and value.
    /// </summary>
    public class FiltersDialog : Form
    {
        private readonly ApplicationLogic _applicationLogic;
        private readonly ListView _filtersListView = new ListView();
        private readonly ComboBox _keyComboBox = new ComboBox();
        private readonly ComboBox _typeComboBox = new ComboBox();
        private readonly TextBox _valueTextBox = new TextBox();
        private readonly ComboBox _matchComboBox = new ComboBox();

        public FiltersDialog(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;

            Text = "Filters";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(560, 360);

            _filtersListView.SetBounds(10, 10, 540, 240);
            _filtersListView.View = View.Details;
            _filtersListView.FullRowSelect = true;
            _filtersListView.HideSelection = false;
            _filtersListView.Columns.Add("Field", 100);
            _filtersListView.Columns.Add("Type", 80);
            _filtersListView.Columns.Add("Value", 250);
            _filtersListView.Columns.Add("Match", 90);
            _filtersListView.SelectedIndexChanged += FiltersListViewSelectedIndexChanged;

            SetUpComboBox(_keyComboBox, 10, 260, 100, "artist", "title", "remixer", "label", "genre");
            SetUpComboBox(_typeComboBox, 115, 260, 80, "exclude", "include");
            _valueTextBox.SetBounds(200, 260, 250, 21);
            SetUpComboBox(_matchComboBox, 455, 260, 95, "contains", "exact");

            var addButton = AddButton("Add", 10, 295, (s, e) => { _applicationLogic.AddFilter(FilterFromFields()); FillFilters(); });
            var changeButton = AddButton("Change", 95, 295, (s, e) => { _applicationLogic.UpdateFilters(new List<DLL_Filter> { FilterFromFields() }); FillFilters(); });
            var removeButton = AddButton("Remove", 180, 295, (s, e) => { _applicationLogic.RemoveFilters(SelectedFilters()); FillFilters(); });
            var filterPlaylistButton = AddButton("Add and filter the playlist", 265, 295, (s, e) => { _applicationLogic.AddFilterAndFilterPlaylist(FilterFromFields()); FillFilters(); });
            filterPlaylistButton.Width = 200;
            var closeButton = AddButton("Close", 475, 327, (s, e) => Close());
            CancelButton = closeButton;

            Controls.AddRange(new Control[] { _filtersListView, _valueTextBox, addButton, changeButton, removeButton, filterPlaylistButton, closeButton });
            FillFilters();
        }

        private void FillFilters()
        {
            _filtersListView.Items.Clear();
            foreach (var filter in _applicationLogic.GetFilters())
            {
                _filtersListView.Items.Add(new ListViewItem(new[] { filter.Key, filter.FilterType, filter.Value, filter.MatchType }) { Tag = filter });
            }
        }

        private void FiltersListViewSelectedIndexChanged(object sender, EventArgs e)
        {
            var filter = SelectedFilters().FirstOrDefault();
            if (filter == null)
                return;

            _keyComboBox.Text = filter.Key;
            _typeComboBox.Text = filter.FilterType;
            _valueTextBox.Text = filter.Value;
            _matchComboBox.Text = filter.MatchType;
        }

        private DLL_Filter FilterFromFields()
        {
            return new DLL_Filter(_keyComboBox.Text, _typeComboBox.Text, _valueTextBox.Text, _matchComboBox.Text);
        }

        private List<DLL_Filter> SelectedFilters()
        {
            return _filtersListView.SelectedItems.Cast<ListViewItem>().Select(item => (DLL_Filter)item.Tag).ToList();
        }

        private void SetUpComboBox(ComboBox comboBox, int x, int y, int width, params String[] options)
        {
            comboBox.SetBounds(x, y, width, 21);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Items.AddRange(options);
            comboBox.SelectedIndex = 0;
            Controls.Add(comboBox);
        }

        private static Button AddButton(String text, int x, int y, EventHandler click)
        {
            var button = new Button { Text = text };
            button.SetBounds(x, y, 80, 25);
            button.Click += click;
            return button;
        }
    }
}
