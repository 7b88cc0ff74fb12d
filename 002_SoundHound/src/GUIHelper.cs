/*
 * Maps the application's own message kinds and button sets onto WinForms icons and buttons, and
 * shows the resulting boxes through MessageBoxEx. BindToGUI stores the main form in a static
 * field. ShowMessage and ShowMessageAndGetResponse pass that field as the owner, so it is null for
 * them until BindToGUI has run. ShowUnboundMessage passes no owner, so it can run before any form
 * exists. ShowMessageAndGetResponse also turns the dialog result back into a MessageResult. A
 * separate helper selects a combo box item by its DropDownOption value.
 */
using Core;
using System.Windows.Forms;

namespace SoundHound
{
    public static class GUIHelper
    {
        #region Public Methods
        /// <summary>
        /// Static, so only one form is bound at a time and each BindToGUI call replaces the
        /// previous owner for every later bound message.
        /// </summary>
        private static MainGUI _mainGUI;

        public static void BindToGUI(MainGUI gui)
        {
            _mainGUI = gui;
        }

        public static MessageResult ShowMessageAndGetResponse(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon icon = GetMessageBoxIcon(type);
            MessageBoxButtons messageBoxButtons = GetMessageBoxButtons(buttons);
            DialogResult result = MessageBoxEx.Show(_mainGUI, message, title, messageBoxButtons, icon);
            switch (result)
            {
                case DialogResult.Yes:
                    return MessageResult.Yes;
                case DialogResult.No:
                    return MessageResult.No;
                case DialogResult.OK:
                    return MessageResult.OK;
                case DialogResult.Cancel:
                    return MessageResult.Cancel;
                default:
                    // Only Yes, No, OK and Cancel can come back from the button sets
                    // GetMessageBoxButtons produces, so any other result is treated as an error.
                    throw new System.InvalidOperationException("Unexpected dialog result: " + result);
            }
        }

        public static void ShowMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon icon = GetMessageBoxIcon(type);
            MessageBoxButtons messageBoxButtons = GetMessageBoxButtons(buttons);
            MessageBoxEx.Show(_mainGUI, message, title, messageBoxButtons, icon);
        }

        public static void ShowUnboundMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon icon = GetMessageBoxIcon(type);
            MessageBoxButtons messageBoxButtons = GetMessageBoxButtons(buttons);
            // No owner argument is passed, which is why Program can call this during startup
            // before MainGUI is created or bound.
            MessageBoxEx.Show(message, title, messageBoxButtons, icon);
        }

        /// <summary>
        /// Error becomes Hand and Information becomes Asterisk. Any MessageType outside these four
        /// cases throws ArgumentOutOfRangeException, so a new enum member needs a case here.
        /// </summary>
        private static MessageBoxIcon GetMessageBoxIcon(MessageType type)
        {
            switch (type)
            {    
                case MessageType.Error:
                    return MessageBoxIcon.Hand;
                case MessageType.Information:
                    return MessageBoxIcon.Asterisk;
                case MessageType.Question:
                    return MessageBoxIcon.Question;
                case MessageType.Warning:
                    return MessageBoxIcon.Warning;
                default:
                    throw new System.ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// Each MessageButtons value maps to the same-named WinForms set. Unlisted values throw,
        /// and the result mapping above relies on these four sets only ever producing Yes, No, OK
        /// or Cancel.
        /// </summary>
        private static MessageBoxButtons GetMessageBoxButtons(MessageButtons buttons)
        {
            switch (buttons)
            {
                case MessageButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case MessageButtons.YesNoCancel:
                    return MessageBoxButtons.YesNoCancel;
                case MessageButtons.OK:
                    return MessageBoxButtons.OK;
                case MessageButtons.OKCancel:
                    return MessageBoxButtons.OKCancel;
                default:
                    throw new System.ArgumentOutOfRangeException("buttons");
            }
        }
        #endregion

        /// <summary>
        /// Walks the items in order and selects the first one whose Value equals valueToSelect,
        /// then stops. If nothing matches, the current selection is left as it was. The typed
        /// foreach casts every item to DropDownOption, so an item of another type throws
        /// InvalidCastException.
        /// </summary>
        public static void SelectAppropriateComboBoxOption(ComboBox comboBox, string valueToSelect)
        {
            foreach (DropDownOption optionItem in comboBox.Items)
            {
                if (optionItem.Value.Equals(valueToSelect))
                {
                    comboBox.SelectedItem = optionItem;
                    break;
                }
            }
        }
    }
}
