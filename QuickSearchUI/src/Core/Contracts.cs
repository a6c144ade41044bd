/*
 * Declares the boundaries between the quick-search core and the program around it: the host app,
 * the watcher that notices selections in other programs, the source that reads and replaces them,
 * window placement, the icon and popup UI, language detection, shell actions, configuration and
 * scaling. A selection travels as QuickSearchData, which the watcher holds as
 * CurrentQuickSearchData and the host receives in TranslateText and QSShowMore. The shown
 * AutomationWatcher implements IAutomationWatcher with a mouse hook that Start installs and Stop
 * removes.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace QuickSearchCore
{
    /// <summary>
    /// The main program, as the quick search sees it.
    /// </summary>
    public interface IQuickSearchHost
    {
        string BackgroundColor { get; }
        bool UseDarkTheme { get; }
        string LastQsMode { get; set; }
        Task TranslateText(string text, string paragraph, int? pos, bool readOnly, string lang = null, QuickSearchData qsData = null, bool isFromWoW = false, bool needSyncQSMode = false);
        Task QSShowMore(string tab, string text, string sentence = "", bool canInsert = false, string lang = "", string target = "", QSSources qsSource = QSSources.None, string qsRephrase = "", QuickSearchData qsData = null);
        Task OpenSettings();
        Task OpenFeedback();
        Task VelderixNotifySettingsUpdated();
        Task ApiRegister(JObject data, string onError);
        Task AppActivate(bool byHotKey);
        Task QuickSearchNotAvailable();
        void BringAppToFront();
        void ExitWithConfirm();
    }

    /// <summary>
    /// Watches for text selected in other programs.
    /// </summary>
    public interface IAutomationWatcher
    {
        /// <summary>
        /// The last selection; never null.
        /// </summary>
        QuickSearchData CurrentQuickSearchData { get; }
        /// <summary>
        /// The shown watcher reselects only while it holds a stored range and the selection is a
        /// letters-only part of a hyphenated word. Call it before
        /// QuickSearchData.PrepareSelectionForReplace: once Text holds the whole hyphenated word,
        /// GetFullHyphenWord returns null and nothing is reselected.
        /// </summary>
        void SelectCurrentRange();
        /// <summary>
        /// The shown watcher leaves Text unchanged in Shortcut mode and when the copy comes back
        /// empty.
        /// </summary>
        void UpdateTextUsingClipboard(QSModes mode);
        void StopTimers();
        void SkipSelectionChange();
        void ReactivateQuickSearch();
        /// <summary>
        /// Start removes any earlier hook first, so calling it again, as ReactivateQuickSearch
        /// does, leaves exactly one hook.
        /// </summary>
        void Start();
        void Stop();
    }

    public interface ISelectionSource
    {
        System.Drawing.Point? GetMousePosition();
        bool ReplaceTextSelection(IntPtr hwnd, string text);
        bool ReplaceTextSelection(QuickSearchData data, string text);
        QuickSearchData GetTextSelection(bool useClipboard);
    }

    public interface IWindowPlacementService
    {
        IntPtr TopmostHandle { get; }
        bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy);
        WindowPlacementInfo GetPlacementInfo(System.Windows.Window window, IntPtr hwnd);
        System.Drawing.Point ConvertToScreen(IntPtr hwnd, int x, int y);
    }

    /// <summary>
    /// The working area of a window's monitor in pixels, and that monitor's DPI scale.
    /// </summary>
    public class WindowPlacementInfo
    {
        public int WorkingAreaLeft { get; set; }
        public int WorkingAreaRight { get; set; }
        public int WorkingAreaTop { get; set; }
        public int WorkingAreaBottom { get; set; }
        /// <summary>
        /// Dividing a pixel value by these scales gives WPF device-independent units: a working
        /// area 1920 pixels wide at scale 1.5 is 1280 units.
        /// </summary>
        public double DpiScaleX { get; set; }
        public double DpiScaleY { get; set; }
    }

    public interface IQuickSearchUiService
    {
        bool IsWindowVisible { get; }
        bool IsIconVisible { get; }
        /// <summary>
        /// The shown watcher passes the selection's IsSelectionReadOnly here, and checks
        /// IsIconVisible and IsWindowVisible before it hides either.
        /// </summary>
        void ShowIcon(bool isReadOnly);
        void HideIcon();
        void ShowWindow(bool showSettings, string language, QuickSearchData qsData);
        void HideWindow();
        void ShowEdgeAlert();
        Task OpenSettings();
    }

    public interface ILanguageDetectionService
    {
        string TextToDetect(string text);
        bool IsWriterLanguageSupported(string lang);
        Task<string> DetectLanguageAsync(string text);
    }

    public interface IQuickSearchShellService
    {
        void BringAppToFront();
        void ShowDialogMessage(string message, string caption = "");
        void ShowErrorMessage(string message, string caption);
        void ExitApplication(int exitCode);
        Task OpenWebUrl(string url);
    }

    public interface IQuickSearchUiConfig
    {
        string PopupRunAppPath { get; }
        string PopupBaseFolder { get; }
        string WebViewBrowserExecutableFolder { get; }
        string WebViewUserDataFolder { get; }
        bool OpenDevTools { get; }
        string LightBackgroundColor { get; }
        string DarkBackgroundColor { get; }
        string QSHeaderColor { get; }

        /// <summary>
        /// A JavaScript expression, such as a JSON object, or null.
        /// </summary>
        string CorporateSettingsJson { get; }
        bool IsEdgeMiniMenuEnabled { get; }
    }

    public interface IQuickSearchScalingService
    {
        double CurrentScaling { get; }
    }
}
