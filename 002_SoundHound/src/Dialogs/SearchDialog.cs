using System;
using System.Windows.Forms;
using APICommon.Common;

namespace SoundHound.Dialogs
{
    /// <summary>
    /// Asks for the artist, title and label to search the stores for; any may be left empty.
    /// </summary>
    public class SearchDialog : Form
    {
        private readonly TextBox _artistTextBox = new TextBox();
        private readonly TextBox _titleTextBox = new TextBox();
        private readonly TextBox _labelTextBox = new TextBox();

        public SearchDialog()
        {
            Text = "Search";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(320, 140);

            AddField("Artist", _artistTextBox, 10);
            AddField("Title", _titleTextBox, 40);
            AddField("Label", _labelTextBox, 70);

            var okButton = new Button { Text = "Search", DialogResult = DialogResult.OK };
            okButton.SetBounds(150, 105, 75, 25);
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancelButton.SetBounds(235, 105, 75, 25);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { okButton, cancelButton });
        }

        public SearchCriteria GetSearchCriteria()
        {
            return new SearchCriteria(_artistTextBox.Text.Trim(), _titleTextBox.Text.Trim(), _labelTextBox.Text.Trim(), true);
        }

        private void AddField(String text, TextBox textBox, int y)
        {
            var label = new Label { Text = text, AutoSize = true };
            label.Location = new System.Drawing.Point(10, y + 3);
            textBox.SetBounds(60, y, 250, 21);
            Controls.Add(label);
            Controls.Add(textBox);
        }
    }
}
