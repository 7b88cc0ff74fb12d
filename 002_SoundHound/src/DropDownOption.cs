namespace SoundHound
{
    /// <summary>
    /// A combo-box item: the box shows Text, and GUIHelper.SelectAppropriateComboBoxOption selects
    /// by Value.
    /// </summary>
    public class DropDownOption
    {
        public DropDownOption(string text, string value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
