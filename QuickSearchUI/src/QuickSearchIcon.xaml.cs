/*
 * Shows a floating, non-activating icon next to a text selection with a main button, a quill
 * button and a settings button. Its services are assigned through properties, and each use
 * tolerates a null service. ShowQuickSearchIcon reads the current selection from
 * AutomationWatcher, keeps or resets the view, starts language detection for writable text, and
 * shows the icon above or below the selection before clamping it to the working area. A detected
 * language that supports writer mode switches to the writer icon, and hovering for 0.3 s reveals
 * settings. A button click passes through ActivateTranslation, a clipboard update on a worker
 * thread, and ShowTranslation back on the UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QuickSearchCore;
using Shared.Common.Services;
using Window = System.Windows.Window;

namespace QuickSearchUI
{
    /// <summary>
    /// Interaction logic for QuickSearchIcon.xaml
    /// </summary>
    public partial class QuickSearchIcon : Window
    {
        private IHotkeyService? _hotkeyService;

        public IQuickSearchHost? QuickSearchHost { get; set; }
        public IAutomationWatcher? AutomationWatcher { get; set; }
        public ISelectionSource? SelectionSource { get; set; }
        public IWindowPlacementService? WindowPlacementService { get; set; }
        public IQuickSearchUiService? QuickSearchUiService { get; set; }
        public ILanguageDetectionService? LanguageDetectionService { get; set; }
        public IQuickSearchShellService? ShellService { get; set; }
        public IQuickSearchUiConfig? UiConfig { get; set; }

        public IHotkeyService? HotkeyService
        {
            get => _hotkeyService;
            set
            {
                _hotkeyService = value;
                // The shared TooltipsStrings instance gets the same service so that IconTooltip
                // can show the current hotkey.
                TooltipsStrings.Instance.HotkeyService = value;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern nint SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int GetWindowLong(nint hWnd, int nIndex);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Same no-activate extended style as the edge alert window, so focus stays in the
            // application that owns the selection.
            SetWindowLong(windowHandle, GWL_EXSTYLE, GetWindowLong(windowHandle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// The four views are the combinations of writer mode and settings visibility; _currentView
        /// derives the view from those two flags.
        /// </summary>
        private enum QSIconView
        {
            qsDefault,
            qsWrite,
            qsDefaultSettings,
            qsWriteSettings
        }
        
        private DispatcherTimer? _settingsTimer;
        
        public QuickSearchIcon()
        {
            InitializeComponent();
            DataContext = this;
            
            // Started on mouse enter and stopped on mouse leave, so settings appear only after 0.3
            // s of hovering. The tick does not stop the timer, so while the pointer stays it
            // re-applies the same view every 0.3 s.
            _settingsTimer = new DispatcherTimer();
            _settingsTimer.Interval = TimeSpan.FromSeconds(0.3);
            _settingsTimer.Tick += SettingsTimerOnTick;

            // The hide timer is created with its field initializer; only its handler is attached
            // here.
            _hideTimer.Tick += hideTimerOnTick;
        }

        private void SettingsTimerOnTick(object? sender, EventArgs e)
        {
            _isSettingsVisible = true;
            SetCurrentView();
        }
        
        public nint Handle
        {
            get
            {
                return new System.Windows.Interop.WindowInteropHelper(this).Handle;
            }
        }

        private bool _isReadOnly;

        /// <summary>
        /// For example, writer mode with settings visible gives qsWriteSettings, and neither flag
        /// set gives qsDefault.
        /// </summary>
        private QSIconView _currentView => _isWriterMode
            ? _isSettingsVisible ? QSIconView.qsWriteSettings : QSIconView.qsWrite
            : _isSettingsVisible ? QSIconView.qsDefaultSettings : QSIconView.qsDefault;

        private bool _isSettingsVisible = false;
        private bool _isWriterMode = false;
        /// <summary>
        /// Lower-cased detected language, mirrored into the public DetectedLanguage that
        /// ShowTranslation passes on. _detectedString holds the text sent for detection; it is used
        /// to drop stale results and to reset the view once a new selection no longer contains it.
        /// </summary>
        private string? _detectedLanguage;
        public string? DetectedLanguage;
        private string? _detectedString;

        public void ActivateTranslation(bool isCorrection, QuickSearchCore.QSModes qsMode)
        {
            var qsData = AutomationWatcher?.CurrentQuickSearchData;
            if (qsData == null)
            {
                return;
            }
            
            if (qsData.IsFullHyphenWord)
            {
                AutomationWatcher?.SelectCurrentRange();
            }
            // Runs before the icon hides and before the clipboard read, on the same shared
            // selection object that ShowTranslation reads later.
            qsData.PrepareSelectionForReplace();
            
            // Turn off icon buttons
            HideWindow();

            // Length limits: 100 characters for hieroglyph text, 300 in Shortcut mode and 450
            // otherwise. For example, 350 Latin characters use the quick search window in
            // Correction mode but not in Shortcut mode.
            var useQS = qsData.Text.Length <= (qsData.IsHieroglyph ? 100 : qsMode == QSModes.Shortcut ? 300 : 450);
            if (useQS && qsMode == QSModes.Shortcut && !QuickSearchData.UseQSForShortcut)
            {
                useQS = false;
            }
            // The mode is stored on the shared data before the Edge branch, so it is set on both
            // paths.
            qsData.QSMode = qsMode;
            // For Edge with the mini menu enabled, only the edge alert is shown. The clipboard
            // read and ShowTranslation are skipped entirely in that case.
            if (useQS && qsData.AppName == "msedge" && (UiConfig?.IsEdgeMiniMenuEnabled ?? false))
            {
                QuickSearchUiService?.ShowEdgeAlert();
                return;
            }

            // The clipboard read runs on a worker thread; the continuation goes back to the UI
            // thread because ShowTranslation opens windows.
            var task = new Task(() => { AutomationWatcher?.UpdateTextUsingClipboard(qsMode); });

            // Without continuation options this runs whether the clipboard task completes or
            // throws.
            task.ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    ShowTranslation(isCorrection, qsMode, useQS);
                });
            });
            
            // The task is created unstarted, so nothing runs until this call.
            task.Start();
        }

        private void ShowTranslation(bool isCorrection, QuickSearchCore.QSModes qsMode, bool useQS)
        {
            var qsData = AutomationWatcher?.CurrentQuickSearchData;
            if (qsData == null)
            {
                return;
            }

            // Shortcut mode is decided first, so isCorrection is only looked at for the other
            // modes. Correction passes the detected language, while plain translation passes an
            // empty one.
            if (qsMode == QuickSearchCore.QSModes.Shortcut)
            {
                if (useQS)
                {
                    // Use QS
                    QuickSearchUiService?.ShowWindow(false, DetectedLanguage, qsData);
                }
                else
                {
                    // do not use qs - it small portion of text
                    QuickSearchHost?.TranslateText(qsData.Text, "", -1, qsData.IsSelectionReadOnly, DetectedLanguage, qsData, false, false);
                    // The direct translation path also brings the main application forward.
                    ShellService?.BringAppToFront();
                }
            }
            // Correction
            else if (isCorrection)
            {
                // use qs
                if (useQS)
                {
                    QuickSearchUiService?.ShowWindow(false, DetectedLanguage, qsData);
                    return;
                }
                // use main app
                showMainApp(true, DetectedLanguage);
            }
            // Translation
            else
            {
                if (!useQS)
                {
                    // use main app
                    showMainApp(false, "");
                    return;
                }
                // Use QS
                QuickSearchUiService?.ShowWindow(false, "", qsData);
            }
        }

        private void showMainApp(bool? isCorrection, string? lang)
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null)
            {
                return;
            }
            
            // InvokeAsync only queues the call. When this runs on the UI thread, BringAppToFront
            // below executes before QSShowMore starts. The flag maps null to an empty string, true
            // to "2" and false to "1", and the read-only flag is passed inverted.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                if (QuickSearchHost != null)
                {
                    await QuickSearchHost.QSShowMore(
                        isCorrection == null ? "" : isCorrection.Value ? "2" : "1",
                        automationData.Text,
                        "",
                        !automationData.IsSelectionReadOnly,
                        lang,
                        "",
                        QSSources.HotkeyApp,
                        "",
                        automationData);
                }
            });
            ShellService?.BringAppToFront();
        }

        /// <summary>
        /// Runs as a continuation on the UI thread, and only while the text it was detected for is
        /// still the current one.
        /// Writer mode only ever switches on here; SetDefaultView switches it off.
        /// </summary>
        void languageDetected(string? language)
        {
            // The stored value is lower-cased, but the writer-support check below receives the
            // language as returned.
            _detectedLanguage = language?.ToLower();
            DetectedLanguage = _detectedLanguage;
            _isWriterMode = LanguageDetectionService?.IsWriterLanguageSupported(language) ?? false;
            if (_isWriterMode)
            {
                // Writer mode is only ever switched on here, so the view needs a refresh only in
                // that case; otherwise it already matches.
                Dispatcher.Invoke(SetCurrentView);
            }
        }

        public void ShowQuickSearchIcon(bool isReadOnly)
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null)
            {
                return;
            }
            _isReadOnly = isReadOnly;
            _isSettingsVisible = false;
            // A previous detection is kept only while the new selection still contains the text it
            // was run on. For example, "hello world" detected earlier survives a new selection
            // "hello world again". Otherwise the view, the language and writer mode are all reset.
            if (_detectedString is not null && !automationData.Text.Contains(_detectedString))
            {
                SetDefaultView();
            }
            else
            {
                SetCurrentView();
            }
            // Detection starts only for writable selections with no known language and writer mode
            // off, so repeated shows over the same text do not detect again.
            if (!isReadOnly && _detectedLanguage is null && !_isWriterMode)
            {
                _detectedString = LanguageDetectionService?.TextToDetect(automationData.Text);
                var detectedString = _detectedString;
                if (_detectedString is not null)
                {
                    // The continuation is scheduled on the UI thread's synchronization context.
                    // The reference comparison accepts a result only if the field still holds the
                    // exact string object this request sent. A newer request or SetDefaultView
                    // therefore makes older results be dropped.
                    LanguageDetectionService?.DetectLanguageAsync(_detectedString).ContinueWith(async r => {
                        var language = await r;
                        if (ReferenceEquals(detectedString, _detectedString))
                            languageDetected(language);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            
            // Shown before positioning so the handle and DPI used below refer to a live window.
            Show();
            TooltipsStrings.Instance.UpdateTooltips();
            
            var mousePos = SelectionSource?.GetMousePosition();
            if (mousePos == null)
            {
                return;
            }
            
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var dpix = dpi.PixelsPerInchX;
            var dpiy = dpi.PixelsPerInchY;
            // Converts device-independent size to pixels against 96 dpi; at 144 dpi a width of 100
            // becomes 150 pixels.
            var width = Convert.ToInt32(Width  * (dpix/96.0));
            var height = Convert.ToInt32(Height * (dpiy/96.0));
            // The span runs from the top of the first selected line to the bottom of the last. For
            // example, a first top of 400, a last top of 460 and a height of 20 give 80 and a
            // middle of 440.
            var selectionHeight = automationData.LastSelectionTop + automationData.LastSelectionHeight -
                                  automationData.FirstSelectionTop;
            var screenMiddle = automationData.FirstSelectionTop + selectionHeight / 2;

            // X is 10 pixels left of the mouse. The icon goes above the first line, overlapping it
            // by 12, only if three things hold: the mouse is in the upper half, the selection is
            // not a single one, and the application is not in the always-bottom list. Otherwise it
            // goes 12 pixels into the bottom of the last line.
            WindowPlacementService?.SetWindowPos(
                Handle,
                WindowPlacementService.TopmostHandle,
                Convert.ToInt32(mousePos.Value.X - 10),
                (mousePos.Value.Y <= screenMiddle) && !automationData.IsOneSelection &&
                QuickSearchConsts
                    .QuickSearchAlwaysBottomIconApps
                    .All(a => a != automationData.AppName)
                    ? Convert.ToInt32(automationData.FirstSelectionTop - height + 12)
                    : Convert.ToInt32(automationData.LastSelectionTop + automationData.LastSelectionHeight - 12),
                width,
                height);

            // Raises the icon above other windows without leaving it permanently topmost.
            Topmost = true;
            Topmost = false;

            FixOutsideWindowPosition();
        }

        /// <summary>
        /// Unlike the edge alert, a top overflow moves the icon below the selection. The bottom
        /// check runs last, so if that new position overflows the bottom, the icon ends up above
        /// the first line instead.
        /// </summary>
        private void FixOutsideWindowPosition()
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null)
            {
                return;
            }
            var placementInfo = WindowPlacementService?.GetPlacementInfo(this, Handle);
            if (placementInfo == null)
            {
                return;
            }
            // As in the alert window, the working area in pixels is divided by the DPI scale.
            if (Left < placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX)
            {
                Left = placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX;
            }

            if (Left + Width > placementInfo.WorkingAreaRight / placementInfo.DpiScaleX)
            {
                Left = placementInfo.WorkingAreaRight / placementInfo.DpiScaleX - Width;
            }

            if (Top < placementInfo.WorkingAreaTop / placementInfo.DpiScaleY)
            {
                Top = (automationData.LastSelectionTop + automationData.LastSelectionHeight - 12) / placementInfo.DpiScaleY;
            }

            if (Top + Height > placementInfo.WorkingAreaBottom / placementInfo.DpiScaleY)
            {
                Top = automationData.FirstSelectionTop / placementInfo.DpiScaleY - Height;
            }
        }

        private void IconBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering the icon block starts the settings countdown.
            _settingsTimer?.Start();
        }
        private void IconBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            _settingsTimer?.Stop();
        }

        /// <summary>
        /// Clearing the detected text and language also lets the next ShowQuickSearchIcon start a
        /// fresh detection.
        /// </summary>
        private void SetDefaultView()
        {
            _isWriterMode = false;
            _isSettingsVisible = false;
            _detectedLanguage = null;
            _detectedString = null;

            SetCurrentView();
        }
        
        private void SetCurrentView()
        {
            if (_currentView == QSIconView.qsWrite || _currentView == QSIconView.qsWriteSettings)
            {
                IconBorderWriter.Visibility = Visibility.Visible;
                IconBorder.Visibility = Visibility.Hidden;
            }
            else
            {
                IconBorder.Visibility = Visibility.Visible;
                IconBorderWriter.Visibility = Visibility.Hidden;
            }

            // The settings button is offset 40 units for the default icon and 68 for the writer
            // icon, and 28 from the top in both.
            if (_currentView == QSIconView.qsWriteSettings || _currentView == QSIconView.qsDefaultSettings)
            {
                IconBorderSettings.Margin = new Thickness(_currentView == QSIconView.qsDefaultSettings ? 40 : 68, 28, 0, 0);
                IconBorderSettings.Visibility = Visibility.Visible;
            }
            else
            {
                IconBorderSettings.Visibility = Visibility.Hidden;
            }

            // The view change is followed by a re-check of the window position against the working
            // area.
            FixOutsideWindowPosition();
        }
        
        private void IconWindow_Deactivated(object? sender, EventArgs e)
        {
            // Losing activation drops writer mode, the settings button and the detected language.
            SetDefaultView();
        }

        /// <summary>
        /// The 50 ms delay lets the view reset happen before the window hides. The tick stops the
        /// timer, so each HideWindow call hides the window once.
        /// </summary>
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        
        public void HideWindow()
        {
            SetDefaultView();
            _hideTimer.Start();
        }

        private void hideTimerOnTick(object? sender, EventArgs e)
        {
            _hideTimer.Stop();
            Dispatcher.Invoke(Hide);
        }

        private void VelderixButtonClick(object sender, RoutedEventArgs e)
        {
            // The main button requests translation without correction.
            ActivateTranslation(false, QuickSearchCore.QSModes.Translation);
        }

        private void ButtonSettings_OnClick(object sender, RoutedEventArgs e)
        {
            HideWindow();
            // The icon is hidden before the settings are opened through the UI service.
            Dispatcher.Invoke(async () => {
                await QuickSearchUiService.OpenSettings();
            });
        }
        
        private void ButtonQuill_OnClick(object sender, RoutedEventArgs e)
        {
            // The quill button requests correction, so ShowTranslation takes its correction
            // branch.
            ActivateTranslation(true, QuickSearchCore.QSModes.Correction);
        }
    }
}
