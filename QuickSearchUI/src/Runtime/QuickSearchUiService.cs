using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using QuickSearchCore;
using QuickSearchUI;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// The icon, the popup and the Edge alert, reached from any thread.
    /// </summary>
    internal sealed class QuickSearchUiService : IQuickSearchUiService
    {
        private readonly QuickSearchIcon _icon;
        private readonly QuickSearchWindow _window;
        private readonly Dispatcher _dispatcher;
        private readonly Action _showEdgeAlert;

        public QuickSearchUiService(QuickSearchIcon icon, QuickSearchWindow window, Dispatcher dispatcher, Action showEdgeAlert)
        {
            _icon = icon;
            _window = window;
            _dispatcher = dispatcher;
            _showEdgeAlert = showEdgeAlert;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread runs the call. Calling this from
        /// a thread the UI thread is waiting on would deadlock.
        /// </summary>
        public bool IsWindowVisible => _dispatcher.Invoke(() => _window.IsVisible);

        public bool IsIconVisible => _dispatcher.Invoke(() => _icon.IsVisible);

        public void ShowIcon(bool isReadOnly)
        {
            _dispatcher.Invoke(() => _icon.ShowQuickSearchIcon(isReadOnly));
        }

        public void HideIcon()
        {
            _dispatcher.Invoke(_icon.HideWindow);
        }

        public void ShowWindow(bool showSettings, string language, QuickSearchData qsData)
        {
            _dispatcher.Invoke(() => _window.ShowQuickSearchWindow(showSettings, language, qsData));
        }

        public void HideWindow()
        {
            // Unlike most members, this does not go through the dispatcher; the window's method
            // runs on the calling thread.
            _window.HideWindow();
        }

        public void ShowEdgeAlert()
        {
            // When no ShowEdgeAlert action was given, nothing is shown.
            _dispatcher.Invoke(() => _showEdgeAlert?.Invoke());
        }

        public Task OpenSettings()
        {
            // This also runs on the calling thread rather than through the dispatcher.
            return _window.OpenSettings();
        }
    }
}
