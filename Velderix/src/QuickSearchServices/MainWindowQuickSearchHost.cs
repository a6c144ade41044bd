/*
 * Adapts the main window to IQuickSearchHost for quick search code. Every member except
 * BringAppToFront forwards straight to the wrapped MainWindow, passing arguments and returned
 * tasks through unchanged; BringAppToFront goes to App.Current instead. The class keeps no state
 * beyond the window reference, so reads of the colors, the theme and the last quick search mode
 * reflect the window's current values.
 */
using Newtonsoft.Json.Linq;
using QuickSearchCore;
using System.Threading.Tasks;

namespace Velderix.QuickSearchServices
{
    internal sealed class MainWindowQuickSearchHost : IQuickSearchHost
    {
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// The window is not checked for null here. A null only shows up as an exception when a
        /// member is first used.
        /// </summary>
        public MainWindowQuickSearchHost(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public string BackgroundColor
        {
            get { return _mainWindow.BackgroundColor; }
        }

        public bool UseDarkTheme
        {
            get { return _mainWindow.UseDarkTheme; }
        }

        public string LastQsMode
        {
            get { return _mainWindow.LastQsMode; }
            set { _mainWindow.LastQsMode = value; }
        }

        /// <summary>
        /// These optional defaults apply only to calls made through this class type. Calls made
        /// through the interface use the interface's own defaults.
        /// </summary>
        public Task TranslateText(string text,
                                  string paragraph,
                                  int? pos,
                                  bool readOnly,
                                  string lang = null,
                                  QuickSearchData qsData = null,
                                  bool isFromWoW = false,
                                  bool needSyncQSMode = false)
        {
            // The task is returned unawaited, so completion and exceptions surface to the caller.
            return _mainWindow.TranslateText(text, paragraph, pos, readOnly, lang, qsData, isFromWoW, needSyncQSMode);
        }

        public Task QSShowMore(string tab,
                               string text,
                               string sentence = "",
                               bool canInsert = false,
                               string lang = "",
                               string target = "",
                               QSSources qsSource = QSSources.None,
                               string qsRephrase = "",
                               QuickSearchData qsData = null)
        {
            return _mainWindow.QSShowMore(tab, text, sentence, canInsert, lang, target, qsSource, qsRephrase, qsData);
        }

        public Task OpenSettings()
        {
            return _mainWindow.OpenSettings();
        }

        public Task OpenFeedback()
        {
            return _mainWindow.OpenFeedback();
        }

        public Task VelderixNotifySettingsUpdated()
        {
            return _mainWindow.VelderixNotifySettingsUpdated();
        }

        public Task ApiRegister(JObject data, string onError)
        {
            return _mainWindow.ApiRegister(data, onError);
        }

        /// <summary>
        /// Forwards to VelderixActivate; only the name differs, and the flag passes through as it
        /// is.
        /// </summary>
        public Task AppActivate(bool byHotKey)
        {
            return _mainWindow.VelderixActivate(byHotKey);
        }

        public Task QuickSearchNotAvailable()
        {
            return _mainWindow.VelderixQuickSearchNotAvailable();
        }

        public void BringAppToFront()
        {
            App.Current.BringToFront();
        }

        public void ExitWithConfirm()
        {
            _mainWindow.ExitWithConfirm();
        }
    }
}
