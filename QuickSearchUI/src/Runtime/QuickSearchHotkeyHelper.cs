using System.Windows.Threading;
using QuickSearchCore;
using QuickSearchUI;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// The global hotkey's flow: the text the user just copied goes to the popup or the main app.
    /// </summary>
    public class QuickSearchHotkeyHelper
    {
        private readonly AutomationWatcher _watcher;
        private readonly SelectionSource _selectionSource;
        private readonly QuickSearchIcon _icon;
        private readonly QuickSearchModuleOptions _options;

        internal QuickSearchHotkeyHelper(AutomationWatcher watcher, SelectionSource selectionSource, QuickSearchIcon icon, QuickSearchModuleOptions options)
        {
            _watcher = watcher;
            _selectionSource = selectionSource;
            _icon = icon;
            _options = options;
        }

        /// <summary>
        /// Runs on the hotkey's thread. The clipboard already holds the Ctrl+C copy of the
        /// hotkey's first press.
        /// </summary>
        public void HotKeyPressed(Dispatcher dispatcher)
        {
            var data = _selectionSource.GetTextSelection(true, out var selection);
            if (data == null)
            {
                dispatcher.Invoke(async () =>
                {
                    _options.ShellService?.BringAppToFront();
                    await _options.QuickSearchHost.AppActivate(true);
                });
                return;
            }
            if (_watcher.AvailabilityHelper?.IsExcluded(data.AppName, data.DomainName) == true)
            {
                dispatcher.Invoke(async () =>
                {
                    _options.ShellService?.BringAppToFront();
                    await _options.QuickSearchHost.QuickSearchNotAvailable();
                });
                return;
            }

            data.QSSource = QSSources.QSSource_Hotkey;
            _watcher.SetCurrentSelection(data, selection);
            dispatcher.Invoke(() => _icon.ActivateTranslation(false, QSModes.Shortcut));
        }
    }
}
