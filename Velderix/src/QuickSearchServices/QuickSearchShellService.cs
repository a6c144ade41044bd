/*
 * Provides shell actions for quick search. Bringing the app forward goes to App, messages go to a
 * message window or box, links go to UriHelper, and exiting goes to the runtime.
 */
using QuickSearchCore;
using Velderix.Helpers;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Velderix.QuickSearchServices
{
    internal sealed class QuickSearchShellService : IQuickSearchShellService
    {
        /// <summary>
        /// Any exception from bringing the window forward is swallowed.
        /// </summary>
        public void BringAppToFront()
        {
            try
            {
                App.Current.BringToFront();
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty or null caption selects the caption-less MessageWindow. ShowDialog blocks until
        /// the window closes.
        /// </summary>
        public void ShowDialogMessage(string message, string caption = "")
        {
            MessageWindow messageWindow = string.IsNullOrEmpty(caption)
                ? new MessageWindow(message, false)
                : new MessageWindow(caption, message, false);
            messageWindow.ShowDialog();
        }

        public void ShowErrorMessage(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Ends the whole process at once with the given code through Environment.Exit, not through
        /// the WPF application shutdown.
        /// </summary>
        public void ExitApplication(int exitCode)
        {
            Environment.Exit(exitCode);
        }

        public Task OpenWebUrl(string url)
        {
            return UriHelper.OpenWebUrl(url);
        }
    }
}
