/*
 * Shows modal Windows Forms message boxes with a single OK button, differing only in icon and
 * sharing one settable title.
 */
namespace caltevia.Common.Core
{
    using System.Windows.Forms;

    public static class MessageBoxHelper
    {
        /// <summary>
        /// Shared by all three methods, so setting it once titles every later box.
        /// </summary>
        public static string MessageBoxTitle { get; set; }

        public static void ShowInfo(string message)
        {
            MessageBox.Show(message, MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void ShowWarning(string message)
        {
            MessageBox.Show(message, MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowError(string message)
        {
            MessageBox.Show(message, MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
