using System.Windows;
using Velderix.Resources;

namespace Velderix.Helpers
{
    /// <summary>
    /// The program's own message dialog: ShowDialog() is true when OK is chosen.
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message, bool showCancel)
            : this(LocalizationStrings.AppTitle, message, showCancel)
        {
        }

        public MessageWindow(string caption, string message, bool showCancel)
            : this(caption, message, LocalizationStrings.MessageDialog_Button_Ok, showCancel ? LocalizationStrings.MessageDialog_Button_Cancel : null)
        {
        }

        /// <summary>
        /// Without a cancel text, there is only the OK button.
        /// </summary>
        public MessageWindow(string caption, string message, string okText, string cancelText)
        {
            InitializeComponent();
            Title = caption;
            messageText.Text = message;
            okButton.Content = okText;
            cancelButton.Content = cancelText;
            cancelButton.Visibility = cancelText == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
