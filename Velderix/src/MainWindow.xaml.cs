/*
 * Hosts the application's WebView2 page in a WPF window and bridges it to native features such as
 * the tray icon, hotkeys, quick search, local storage, Office add-ins and autostart. The
 * constructor sets the theme, size, position, tray icon and broadcast listener, then starts the
 * browser without waiting for it. Inject runs the host scripts and sets contentReadyEvent, which
 * releases OnStart on a background task and lets later Activated events push activation and
 * pending auth tokens into the page. Page messages arrive as JSON in
 * WebViewHost_WebMessageReceived and are routed by name to Api* handlers, which answer by invoking
 * the JavaScript function names the page sent as success and error callbacks. Closing asks for
 * confirmation unless Exit has already marked the close as confirmed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using QuickSearchCore;
using QuickSearchRuntime.Services;
using QuickSearchUI;
using Velderix.Common;
using Velderix.Common.Helpers;
using Velderix.Common.Services;
using Velderix.Common.Utils;
using Velderix.Helpers;
using Velderix.QuickSearchServices;
using Velderix.Resources;
using Velderix.Services;
using Shared.Common.Enums;
using Shared.Common.Helpers;
using Shared.Common.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using static Velderix.Common.OfficeRegistry;
using NLogManager = NLog.LogManager;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Forms.Clipboard;

using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using Microsoft.Win32;
using WebView2Host;
using Point = System.Drawing.Point;
using NotificationService = Velderix.Services.NotificationService;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.Linq;
using System.Windows.Media;
using System.Diagnostics;

namespace Velderix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Backing store for BackgroundColor so XAML can bind to the window's background hex
        /// string.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register(nameof(BackgroundColor), typeof(string), typeof(MainWindow));

        /// <summary>
        /// The BackgroundColor setter writes the matching text colour here; the ForegroundColor CLR
        /// getter below computes its result from BackgroundColor instead of reading this slot.
        /// </summary>
        public static readonly DependencyProperty ForegroundColorProperty =
            DependencyProperty.Register(nameof(ForegroundColor), typeof(string), typeof(MainWindow));

        /// <summary>
        /// Cached from the module in CreateQuickSearch; the hotkey handlers use it to hide the
        /// quick search popup window and icon.
        /// </summary>
        private IQuickSearchUiService? _quickSearchUiService;
        private MainWindowQuickSearchHost? _quickSearchHost;
        private QuickSearchModule? _quickSearchModule;
        /// <summary>
        /// Selection context of the most recent TranslateText or QSShowMore call, overwritten by
        /// each of them (also with null); TextSelectionReplace needs it to write replacement text
        /// back into the source application.
        /// </summary>
        private QuickSearchData? _qsData;
        /// <summary>
        /// Built in CreateQuickSearch from local storage; the exclusion-list and quick-search-mode
        /// handlers work through this instance.
        /// </summary>
        private QSAvailabilityHelper _qSAvailabilityHelper;
        /// <summary>
        /// Reads the helper owned by the module and dereferences _quickSearchModule without a null
        /// check, so it can only be read after CreateQuickSearch has built the module.
        /// </summary>
        private QSAvailabilityHelper QSAvailabilityHelperInstance => _quickSearchModule.QSAvailabilityHelper;

        /// <summary>
        /// Holds the most recently constructed window; it is assigned only at the end of the
        /// constructor, after the startup tasks have been queued.
        /// </summary>
        public static MainWindow Instance;
        /// <summary>
        /// Resolved again on every access through NLog's current-class lookup.
        /// </summary>
        private static ILogger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once by InitNotifyIcon; its menu and text are rebuilt when the UI language
        /// changes, and OnClosing hides and disposes it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Unscaled base width chosen by SetWindowSizeAndPosition (480 to 540); the size methods
        /// multiply it by 2 or by the current scaling factor.
        /// </summary>
        private double windowWidth;
        /// <summary>
        /// Kept in a field so the listener and its message subscription live as long as the window.
        /// </summary>
        private WindowsMessageListenerService _wmListener;
        /// <summary>
        /// One-shot flag: after refreshWebView has scheduled its visibility toggle once, later
        /// activations skip it.
        /// </summary>
        private bool _webViewRefreshed;
        /// <summary>
        /// Replaced by InitializeBrowser; every call into page JavaScript goes through this host.
        /// </summary>
        private WebViewHost _webViewHost;

        /// <summary>
        /// Set by OnStart after contentReadyEvent fires; until then the Activated handler and
        /// refreshWebView make no page calls.
        /// </summary>
        private bool contentReady { get; set; }
        public bool WebViewScriptsInjected { get; set; }
        /// <summary>
        /// Language code used to build tutorial paths and login URLs; starts as "en" and changes
        /// only through SetUILanguage.
        /// </summary>
        private string uiLanguage {get; set;} = "en";

        /// <summary>
        /// Setting the background also stores the text colour: light text for the dark background
        /// value, dark text for any other value.
        /// </summary>
        public string BackgroundColor
        {
            get => (string)this.GetValue(BackgroundColorProperty);
            set
            {
                this.SetValue(BackgroundColorProperty, value);
                // Only the exact dark hex counts as dark, compared case-insensitively: "#1f1f1f"
                // selects the light text colour, while "#F3F5F7" or any other string selects the
                // dark one.
                if (isDarkMode(value))
                {
                    this.SetValue(ForegroundColorProperty, "#CECECE");
                }
                else
                {
                    this.SetValue(ForegroundColorProperty, "#3B4C55");
                }
            }
        }
        
        /// <summary>
        /// Derived from the current background on each read, so it follows ApiSetWindowTitleColor
        /// changes.
        /// </summary>
        public bool UseDarkTheme { get => isDarkMode(BackgroundColor); }

        /// <summary>
        /// Upper-cases before comparing, so a null colour throws NullReferenceException;
        /// ApiSetWindowTitleColor catches that and reports it to the page.
        /// </summary>
        public bool isDarkMode(string backgroundColor)
        {
            return backgroundColor.ToUpper() == "#1F1F1F";
        }

        /// <summary>
        /// Recomputed from BackgroundColor on each read, giving the same value the BackgroundColor
        /// setter stored in the dependency property.
        /// </summary>
        public string ForegroundColor
        {
            get
            {
                if (!isDarkMode(BackgroundColor))
                {
                    return "#3B4C55";
                }
                
                return "#CECECE";
             }
        }

        /// <summary>
        /// Native window handle through WindowInteropHelper; it is zero until WPF has created the
        /// window's HWND.
        /// </summary>
        public nint Handle => new WindowInteropHelper(this).Handle;
        public string LastQsMode { get; set; }

        public ScalingService ScalingServiceInstance;
        public MainWindow()
        {
            // The theme is read from the registry before InitializeComponent so colour bindings
            // already have a value during the first layout.
            BackgroundColor = RegistryHelper.isDarkTheme() ? "#1F1F1F" : "#F3F5F7";
            // When launched minimized, the first Activated event hides the window so only the tray
            // icon remains.
            _needHide = App.Current.RunMinimized;
            
            InitializeComponent();
            
            InitNotifyIcon();
            SetWindowSizeAndPosition();
            ListenBroadCastMessages();
            
            // PropertiesClick is queued on the dispatcher because VelderixParameters calls into
            // the WebView, which is driven from the UI thread.
            App.Current.AuthReceived        += AuthReceived;
            App.WOWSearch                   += App_WOWSearch;
            App.PropertiesClick             += (s, e) => this.Dispatcher.InvokeAsync(VelderixParameters);
            Loaded                          += MainWindow_Loaded;
            // The saved position is read back by SetWindowSizeAndPosition on the next start.
            Closed += (s, e) => StoreWindowPosition(Left, Top);
            
            // Runs on every activation; the work it does depends on the pending-hide flag and on
            // whether page content is ready.
            Activated += (s, e) => 
            {
                // One-shot: only the first activation after a minimized start hides the window,
                // and later activations skip this.
                if(_needHide)
                {
                    _needHide = false;
                    Hide();
                };

                // Before OnStart marks content ready, activation does no page work, so nothing is
                // sent to a page whose host scripts are missing.
                if (contentReady)
                {
                    // Dispatcher.Invoke with an async lambda returns at the lambda's first await;
                    // the repaint, the one-time visibility toggle, page activation and quick
                    // search reactivation then continue on the UI thread.
                    Dispatcher.Invoke(async () =>
                    {
                        _webViewHost?.InvalidateVisual();
                        refreshWebView();
                        await VelderixActivate(false);
                        ApiReactivateQuickSearch(null, null);
                    });
                    
                    // A token that arrived while the page was not ready is delivered on activation
                    // and then cleared, so the page receives it only once.
                    if (!String.IsNullOrEmpty(App.Current?.AuthToken))
                    {
                        Dispatcher.Invoke(async () =>
                        {
                            await VelderixAuth(App.Current.AuthToken, App.Current.AuthEventLocation);
                        });

                        // Cleared straight away, while the queued auth call may still be running.
                        App.Current.AuthToken = null;
                    }
                    
                    // Restores the taskbar button that MainWindow_Loaded removed for a minimized
                    // start.
                    ShowInTaskbar = true;
                }
                
            };
            
            // Dragging by the title bar clears oldLeft, so shrinking back from double width later
            // keeps the dragged position instead of jumping to the one saved before the resize.
            titleBar.MouseDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                    oldLeft = null;
                }
            };
            
            // InitializeBrowser is async void, so the constructor continues before WebView2 has
            // finished initializing.
            InitializeBrowser();
            
            // OnStart blocks on contentReadyEvent, so it runs on the thread pool instead of the UI
            // thread; the task returned by StartNew is not awaited.
            Task.Factory.StartNew(async () =>
            {
                await OnStart();
            });

            // Blocks a pool thread until the machine-wide named event VelderixExit is signalled or
            // the app's cancellation token fires; only the named event leads to Exit(false), which
            // closes without asking for confirmation.
            Task.Factory.StartNew(() =>
            {
                CancellationToken cancelationToken = App.Current.CTS.Token;
                EventWaitHandle hdl = new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    "VelderixExit");
                WaitHandle.WaitAny(new WaitHandle[] { hdl, cancelationToken.WaitHandle});
                // Cancellation means the app is already shutting down, so the window is not closed
                // a second time from here.
                if (!cancelationToken.IsCancellationRequested)
                {
                    Dispatcher.Invoke(() => Exit(false));
                }
            });

            // для доступа к MainWindow извне
            Instance = this;
            // Both handlers are static SystemEvents subscriptions that stay attached to this
            // window instance.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
        }

        /// <summary>
        /// Acts only when at most one display remains: if the screen under the window is not in the
        /// current screen list, the window is moved back inside the working area.
        /// </summary>
        private void DisplaySettingsChanged(object? sender, EventArgs e)
        {
            var allScreens = Screen.AllScreens;
            // With several monitors the position is left as it is.
            if (allScreens.Length > 1) return;

            var screen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
            if (allScreens.Any(x => x.DeviceName == screen.DeviceName)) return;

            FixOutsideWindowPosition();
        }

        /// <summary>
        /// After the system resumes from sleep, quick search is re-armed; every other power mode is
        /// ignored.
        /// </summary>
        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                 Logger.Log(LogLevel.Debug, "OnPowerChange Resume");
                ApiReactivateQuickSearch(null, null);
            }
        }

        /// <summary>
        /// Seeds the add-in WebView2 profile by copying the main profile folder, but only while the
        /// target folder does not exist yet; copy errors are logged at debug level and do not stop
        /// startup.
        /// </summary>
        private void CopyWebView2AddinFolder()
        {
            string webView2FolderToCopy = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2AddinUserDataFolder);
            string webView2FolderToCopyFrom = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2UserDataFolder);
            try
            {
                if (!Directory.Exists(webView2FolderToCopy))
                {
                    FileUtils.CopyFilesRecursively(webView2FolderToCopyFrom, webView2FolderToCopy);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error copying profile", ex);
            }
        }

        /// <summary>
        /// Waits on the thread pool until Inject signals that host scripts are in place, then marks
        /// content ready and performs the first page calls.
        /// </summary>
        private async Task OnStart()
        {
            // AutoResetEvent: this wait consumes the single Set done by Inject.
            contentReadyEvent.WaitOne();
            contentReady = true;

            Logger.Log(LogLevel.Debug, "Ready");
            CopyWebView2AddinFolder();
            
            // Page calls must run on the UI thread; awaiting the returned operation yields the
            // lambda's inner task without awaiting it, so OnStart may move on before activation
            // finishes.
            await Dispatcher.InvokeAsync(async () =>
            {
                await VelderixConsoleLog("ready");
                await VelderixActivate(false);
            });
            
            #pragma warning disable CS4014
            Dispatcher.InvokeAsync(() => _webViewHost?.InvalidateVisual()); // workaround to WV2
            #pragma warning restore CS4014
            
            // A zero or negative interval disables periodic update checks; the page can still ask
            // for a check through check_updates.
            if (AppConfig.CheckForUpdatesEveryMinutes > 0)
            {
                // start periodical update check
                await Updater.Instance.Start();
            }
        }

        /// <summary>
        /// Blocks synchronously on local storage; SetWindowSizeAndPosition treats the default (0,
        /// 0) result as "no saved position".
        /// </summary>
        private (double, double) GetLastWindowPosition()
        {
            return App.LocalStorage.GetAsync<(double, double)>("WindowPosition").ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Not awaited: the call returns once the write has been started.
        /// </summary>
        private void StoreWindowPosition(double left, double top)
        {
            App.LocalStorage.SetAsync("WindowPosition", (left, top)).ConfigureAwait(false);
        }

        /// <summary>
        /// Doubles or restores the width. Example: windowWidth 540 at scaling 1.25 gives 1350 when
        /// doubled and 675 when restored. Growing keeps a right-docked window docked and saves the
        /// old Left; restoring puts that Left back.
        /// </summary>
        private void SetWindowSizeDouble(bool x2)
        {
            _isDoubleSize = x2;
            // Docking is only checked when growing: the window counts as docked when its right
            // edge equals the screen working area's right edge.
            isWindowDockedRight = x2 && GetScreenRatio().screen.WorkingArea.Right == Left + Width;

            var newWidth = (x2 ? windowWidth * 2 : windowWidth) * ScalingService.Instance.CurrentScaling;
            // An unchanged width returns early, so oldLeft is neither saved nor restored.
            if (Width == newWidth) return;

            Width = newWidth;
            // FixOutsideWindowPosition may move Left, so the value from before the move is stored
            // after it for the later restore.
            if (x2)
            {
                var previousLeft = Left;
                FixOutsideWindowPosition(isWindowDockedRight);
                oldLeft = previousLeft;
                return;
            }

            // oldLeft is null when the window was dragged after growing or was never moved, and
            // then the current position is kept.
            if (oldLeft != null)
            {
                Left = (double)oldLeft;
                oldLeft = null;
            }
        }

        /// <summary>
        /// Sets the width for the page's settings view. Example with windowWidth 500 at scaling 1:
        /// wide gives 960; not wide gives 1000 while double size is on, otherwise 500. It uses the
        /// same docking and oldLeft handling as SetWindowSizeDouble.
        /// </summary>
        private void SetSettingsSize(bool isWide)
        {
            isWindowDockedRight = isWide && GetScreenRatio().screen.WorkingArea.Right == Left + Width;

            double wide = 960;
            double wide_double = windowWidth * 2;

            // Wide mode ignores _isDoubleSize; leaving wide mode returns to whichever size the
            // double-size toggle last chose.
            var w = (isWide ? wide : _isDoubleSize ? wide_double : windowWidth) * ScalingService.Instance.CurrentScaling;
            if (Width == w) return;

            Width = w;
            if (isWide)
            {
                var previousLeft = Left;
                FixOutsideWindowPosition(isWindowDockedRight);
                oldLeft = previousLeft;
                return;
            }

            if (oldLeft != null)
            {
                Left = (double)oldLeft;
                oldLeft = null;
            }
        }

        // start of one small hack for 960 width
        private double? oldLeft = null;
        /// <summary>
        /// Set by the two size methods just before they grow the window; true makes
        /// FixOutsideWindowPosition keep the right edge on the working area's right edge.
        /// </summary>
        private bool isWindowDockedRight = false;
        // end of one small hack for 960 width

        private void SetWindowSizeAndPosition()
        {
            // Width is a third of the work area clamped to 480..540: a 1920-wide area gives 640
            // and so 540, 1366 gives 455 and so 480, and 1500 stays 500.
            var wa = SystemParameters.WorkArea;
            var h = wa.Height;
            var w = wa.Width;

            var width = w / 3;
            width = width < 480 ? 480 : width;

            windowWidth = Width = width < 540 ? width : 540;
            // Height is fixed at 680 and is also the minimum, so the window cannot be made
            // shorter.
            Height = 680;
            MinHeight = Height;

            // With no saved position the window opens in the bottom-right corner of the work area.
            var leftNeeded = w - Width;
            var topNeeded = h - Height;

            var startPos = GetLastWindowPosition();

            // A position saved as exactly (0, 0) cannot be told apart from "nothing saved" and
            // falls back to the corner.
            if (startPos.Equals(default((double, double))))
            {
                Left = leftNeeded;
                Top = topNeeded;
            }
            else
            {
                Left = startPos.Item1;
                Top = startPos.Item2;
            }
        }

        /// <summary>
        /// Returns the screen under the window and the window's horizontal DPI scale; callers
        /// divide the screen's pixel bounds by that scale to get WPF units, e.g. a right edge at
        /// 2880 px at 150% becomes 1920.
        /// </summary>
        private (System.Windows.Forms.Screen screen, double ratio) GetScreenRatio()
        {
            var screen = Screen.FromHandle(new WindowInteropHelper(this).Handle);

            var dpi = VisualTreeHelper.GetDpi(this);

            var ratio = Math.Max(
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth,
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height /
                SystemParameters.PrimaryScreenHeight);
            ratio = dpi.DpiScaleX;
            return (screen, ratio);
        }

        /// <summary>
        /// Pulls the window fully back onto its screen. Horizontally it aligns the right edge to
        /// the working area when the window sticks out on either side or dockedRight is true;
        /// vertically it aligns the bottom when the window is above the top or its bottom comes
        /// within 20 units of the working-area bottom.
        /// </summary>
        private void FixOutsideWindowPosition(bool? dockedRight = null)
        {
            var (screen, ratio) = GetScreenRatio();

            var srcArea = screen.WorkingArea;

            if (Left < (srcArea.Left / ratio) || (Left + Width > (srcArea.Right / ratio)) || dockedRight == true)
            {
                Left = (srcArea.Right / ratio) - Width;
            }

            // Example: bottom 1040, Height 680, Top 350 gives 1030 > 1020, so Top becomes 360 and
            // the window sits flush with the bottom.
            if (Top < (srcArea.Top / ratio) || (Top + Height > (srcArea.Bottom / ratio) - 20))
            {
                Top = (srcArea.Bottom / ratio) - Height;
            }
        }

        /// <summary>
        /// Also called again on language change: the icon and its click handler are created only
        /// the first time, while the menu items, icon image and tooltip are rebuilt each time from
        /// the current localized strings.
        /// </summary>
        private void InitNotifyIcon()
        {
            var miopen = new System.Windows.Forms.MenuItem(LocalizationStrings.TrayMenu_Open, OpenApp);
            var miexit = new System.Windows.Forms.MenuItem(LocalizationStrings.TrayMenu_Exit, Exit);

            // Marks Open as the default menu item; clicking the icon itself goes straight to
            // OpenApp.
            miopen.DefaultItem = true;
            if (notifyIcon == null)
            {
                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Click += OpenApp;
                notifyIcon.Visible = true;
            }

            notifyIcon.Icon = LocalizationStrings.VelderixIconBg;
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[] { miopen, miexit });
            notifyIcon.Text = LocalizationStrings.AppTitle;
        }

        /// <summary>
        /// Registers a named window message that Velderix instances use to notify each other;
        /// messages with another name, or messages this instance sent itself, are ignored.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            const string messageName = "VelderixGlobalMessage";
            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(messageName);
            _wmListener.Message += (s, e) =>
            {
                if (e.Name == messageName && // если сообщение наше
                    (e.SenderId == 0 ||
                     e.SenderId != App.Current.WMSenderId // или от другого экземпляра Velderix
                     ))
                {
                    // The skip-selection message tells the selection watcher to ignore the next
                    // selection change.
                    if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SkipSelection)
                    {
                        // Only the skip-selection message id is handled here; other ids are
                        // ignored.
                        _quickSearchModule?.AutomationWatcher?.SkipSelectionChange();
                    }
                }
            };
        }

        /// <summary>
        /// At most once per window lifetime, and only while the window is active and content is
        /// ready, hides and reshows the WebView host two seconds later on the UI thread; exceptions
        /// are swallowed.
        /// </summary>
        private void refreshWebView()
        {
            try
            {
                if (!IsActive) return;
                if (!contentReady) return;
                if (_webViewRefreshed)
                {
                    return;
                }

                _webViewRefreshed = true;
                Task.Delay(new TimeSpan(0, 0, 2)).ContinueWith(o =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _webViewHost?.SetVisibility(false);
                        _webViewHost?.SetVisibility(true);
                    });
                });
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Shared by the tray icon's Click and the Open menu item: a right click is ignored so the
        /// context menu opens without raising the window, while menu clicks carry plain EventArgs
        /// and go through.
        /// </summary>
        private async void OpenApp(object sender, EventArgs e)
        {
            var mouseEvent = e as System.Windows.Forms.MouseEventArgs;
            if (mouseEvent != null && mouseEvent.Button == System.Windows.Forms.MouseButtons.Right)
            {
                return;
            }

            try
            {
                App.Current.BringToFront();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The tray Exit item asks for confirmation like the page's "exit" message.
        /// </summary>
        private async void Exit(object sender, EventArgs e)
        {
            ExitWithConfirm();
        }

        /// <summary>
        /// Forwards a refresh token to the page on the UI thread; Dispatcher.Invoke returns at the
        /// lambda's first await.
        /// </summary>
        private void AuthReceived(object sender, AuthReceivedArgs e)
        {
            Dispatcher.Invoke(async () => { await VelderixAuth(e.RefreshToken, e.EventLocation); });
        }

        /// <summary>
        /// Brings the window forward and translates the word read-only in the given language;
        /// qsData is null, so replacing text in the source app is not offered.
        /// </summary>
        private async void App_WOWSearch(object sender, WOWArgs e)
        {
            await Dispatcher.Invoke(async () =>
            {
                App.Current.BringToFront();
                await TranslateText(e.Word,"",null, true, e.Lang, null, isFromWoW: true);
            });
        }

        /// <summary>
        /// Creates the hotkey service only if CreateQuickSearch has not made one (both use ??),
        /// wires the Esc and main hotkeys, and applies a minimized start before building quick
        /// search and initializing scaling with the base width.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _hotkeyService = _hotkeyService ?? new HotkeyService(2000, QuickSearchHotkeyDefinition.QSHotkeys);
            App.Current.HotKeyManager = new HotKeyManager(this, _hotkeyService);
            _hotkeyService.SetHandler(VelderixHotkeys.QuickSearchEsc, OnEscKeyPressed);
            _hotkeyService.SetHandler(VelderixHotkeys.Standard, OnHotKeyPressed);

            if (App.Current.RunMinimized)
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
            }

            CreateQuickSearch(App.LocalStorage);
            ScalingService.Init(windowWidth);
        }

        #region Quick Search

        /// <summary>
        /// Builds the availability helper on each call but reuses an existing host, hotkey service
        /// and module. The ShowEdgeAlert lambda reads the local module when it runs, not when it is
        /// created, so it sees the instance assigned just below.
        /// </summary>
        private void CreateQuickSearch(ILocalStorageService localStorageService)
        {
            _qSAvailabilityHelper = new QSAvailabilityHelper(localStorageService);
            _hotkeyService = _hotkeyService ?? new HotkeyService(2000, QuickSearchHotkeyDefinition.QSHotkeys);
            _quickSearchHost = _quickSearchHost ?? new MainWindowQuickSearchHost(this);

            QuickSearchModule? module = null;
            var options = new QuickSearchModuleOptions
            {
                Dispatcher = Dispatcher,
                QuickSearchHost = _quickSearchHost,
                HotkeyService = _hotkeyService,
                LanguageDetectionService = new QuickSearchLanguageDetectionService(),
                ScalingService = new QuickSearchScalingService(),
                ShellService = new QuickSearchShellService(),
                UiConfig = new QuickSearchUiConfig(App.WebViewRegistryHelper),
                ShutdownHandle = App.Current?.CTS?.Token.WaitHandle,
                IsEdgeAlertVisible = () => EdgeAlertWindow.IsEdgeWindowVisible,
                ShowEdgeAlert         = () => EdgeAlertWindow.Instance.ShowEdgeAlertWindow(module?.AutomationWatcher?.CurrentQuickSearchData, module?.WindowPlacementService),
                HideEdgeAlert         = () => EdgeAlertWindow.HideEdgeWindow()
            };
            _quickSearchModule = _quickSearchModule ?? new QuickSearchModule(options);
            module = _quickSearchModule;
            // Initialize runs after module is assigned, so callbacks raised during initialization
            // can already reach the module.
            _quickSearchModule.Initialize(_qSAvailabilityHelper);
            _quickSearchUiService = _quickSearchModule.UiService;
        }

        /// <summary>
        /// Called from OnClosing, whose try block ignores any exception thrown here.
        /// </summary>
        private void RemoveQuickSearch()
        {
            _quickSearchModule?.Shutdown();
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the popup window and icon are hidden, so the helper
        /// handles the press with the popup closed; errors while hiding are ignored.
        /// </summary>
        private void OnHotKeyPressed(VelderixHotkeys hotKey)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (_quickSearchUiService?.IsWindowVisible == true)
                        _quickSearchUiService.HideWindow();
                    if (_quickSearchUiService?.IsIconVisible == true)
                        _quickSearchUiService.HideIcon();
                });
            }
            catch
            {
                // ignore
            }

            if (_quickSearchModule?.AutomationWatcher != null)
            {
                // Marks the current selection data as coming from the hotkey before the helper
                // handles the press.
                _quickSearchModule.AutomationWatcher.CurrentQuickSearchData.QSSource = QuickSearchCore.QSSources.QSSource_Hotkey;
            }
            _quickSearchModule?.Helper?.HotKeyPressed(Dispatcher);
        }

        /// <summary>
        /// Esc hides only the popup window, unlike the main hotkey, which also hides the icon.
        /// </summary>
        private void OnEscKeyPressed(VelderixHotkeys hotKey)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (_quickSearchUiService?.IsWindowVisible == true)
                    _quickSearchUiService.HideWindow();
                });
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Returns false when no selection context is stored or when the module or its selection
        /// source is missing; otherwise the text is first adapted by the stored context and then
        /// written back.
        /// </summary>
        private bool TextSelectionReplace(string text)
        {
            if (_qsData != null)
                text = _qsData.PrepareTextToReplace(text);
            else
                return false;

            return _quickSearchModule?.SelectionSource?.ReplaceTextSelection(_qsData, text) ?? false;
        }

        /// <summary>
        /// Stores qsData for a later replaceText and opens the page's extended view. Booleans go to
        /// the page as lowercase strings, and the source becomes "true" for text selection,
        /// "hotkey" for hotkey and "false" for anything else.
        /// </summary>
        public async Task QSShowMore(string tab, string text, string sentence = "", bool canInsert = false, string lang = "",
            string target = "", QSSources qsSource = QSSources.QSSource_TextSelection, string qsRephrase = "", QuickSearchData qsData = null)
        {
            _qsData = qsData;
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixShowMoreInApp", tab, text, sentence ?? "",
                    canInsert.ToString().ToLower(), lang ?? "", target ?? "",
                    qsSource == QSSources.QSSource_TextSelection ? "true" : qsSource == QSSources.QSSource_Hotkey ? "hotkey" : "false", qsRephrase);
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Tells the page that quick search cannot be used; failures are only logged.
        /// </summary>
        public async Task VelderixQuickSearchNotAvailable()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixQuickSearchNotAvailable");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        #endregion
        /// <summary>
        /// Replacing is allowed only when the request is not read-only and a selection context was
        /// given; with needSyncQSMode the page is first asked for its quick-search storage item.
        /// The paragraph is passed as the sentence argument.
        /// </summary>
        public async Task TranslateText(string text, string paragraph, int? pos, bool readOnly, string lang = null, QuickSearchData qsData = null, bool isFromWoW = false, bool needSyncQSMode = false)
        {
            _qsData = qsData;
            var canReplace = (!readOnly && qsData != null);
            if (needSyncQSMode)
                await GetQsStorageItem();
            await VelderixTranslate(text, paragraph, canReplace, lang, false, isFromWoW);
            return;
        }

        /// <summary>
        /// Registration is marshalled to the UI thread; awaiting finishes after the hotkey is
        /// registered.
        /// </summary>
        public async Task RegisterHotKey(string key)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _hotkeyService.Register(VelderixHotkeys.Standard, key);
            });
        }
        
        #region WebView
        
        private WebViewRegistryHelper _webViewRegistryHelper => App.WebViewRegistryHelper;

        /// <summary>
        /// Disposes any previous host and creates a new one. The bundled runtime folder is used
        /// only when no installed WebView2 runtime is found, and navigation is limited to
        /// same-origin URIs ending in index.html. A missing runtime ends through Halt; any other
        /// init failure shows a message box and ends with Environment.Exit(1).
        /// </summary>
        private async void InitializeBrowser()
        {
            _webViewHost?.Dispose();
            var browserExecutableFolder = _webViewRegistryHelper.IsWebView2Installed() ? null : Path.Combine(Consts.AppExeFolder, Consts.WebView2InstallFolder);
            var userDataFolder = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2UserDataFolder);
            var source = GetWebViewSource(AppConfig.RunAppPath);
            
            // With OpenDevTools set, AreDevToolsEnabled is null, which leaves the WebView2
            // default; otherwise dev tools are turned off.
            _webViewHost = new WebViewHost(new WebViewHostOptions
            {
                BrowserExecutableFolder = browserExecutableFolder,
                UserDataFolder = userDataFolder,
                Source = source,
                OpenDevToolsWindow = AppConfig.OpenDevTools,
                AreDevToolsEnabled = AppConfig.OpenDevTools ? (bool?)null : false,
                DefaultBackgroundColor = ColorTranslator.FromHtml(BackgroundColor),
                DisableDefaultContextMenus = true,
                AreBrowserAcceleratorKeysEnabled = false,
                InjectDefaultHostScripts = false,
                GridRow = 1,
                IsNavigationAllowed = (uri) => uri != null && 
                                               uri.EndsWith("index.html") && uri.IsSameOrigin(source),
                OnWebMessageReceived = WebViewHost_WebMessageReceived,
                OnDomContentLoadedAsync = () =>
                {
                    // Inject is async void, so the completed task returned here does not wait for
                    // injection to finish.
                    Inject();
                    return Task.CompletedTask;
                },
                OnProcessFailedAsync = (args) =>
                {
                    // The failure is only logged here.
                    Logger.Info("WebView Process down => restarting WebView");
                    return Task.CompletedTask;
                }
        });
            
            try
            {
                await _webViewHost.InitializeAsync(parentContainer);
            }
            catch (WebViewHostInitializationException ex)
            {
                if(ex.InnerException != null)
                    Logger.Error(ex.InnerException);
                
                if (ex.FailureReason == WebViewHostFailureReason.RuntimeNotFound)
                {
                    Logger.Error(ex);
                    Halt(
                        $"It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall Velderix.");
                }
                else
                {
                    Logger.Error($"WebView2 v:{ex.RuntimeVersionInfo ?? string.Empty}; {ex.FrameworkDescription ?? string.Empty}");
                    Logger.Error("CoreWebView2 not initialized");
                    MessageBox.Show($"Internal Error in Microsoft WebView. Please reinstall Velderix.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    // Environment.Exit ends the process directly, so OnClosing and its cleanup do
                    // not run.
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Returns null for an empty path or one that fails to parse (the error is logged). A value
        /// starting with "http" (which includes https) is used as an absolute URI; anything else is
        /// appended to the exe folder, e.g. "web/index.html" becomes AppExeFolder +
        /// "/web/index.html".
        /// </summary>
        private Uri? GetWebViewSource(string? runAppPath)
        {
            if (string.IsNullOrWhiteSpace(runAppPath))
                return null;

            try
            {
                if (runAppPath.StartsWith("http"))
                    return new Uri(runAppPath);

                return new Uri(Consts.AppExeFolder + "/" + runAppPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Shows the message modally and then closes with exit already confirmed, so no second
        /// prompt appears.
        /// </summary>
        private void Halt(string message)
        {
            var msg = new MessageWindow(message, false);
            msg.ShowDialog();
            Exit(false, true);
        }

        /// <summary>
        /// Runs on each DOMContentLoaded: redirects window.postMessage to the WebView2 bridge and
        /// turns alert into an "alert" message handled by ApiAlert, then flags a minimized start
        /// and host readiness. Only then does it set contentReadyEvent, so OnStart's first page
        /// calls find these overrides.
        /// </summary>
        private async void Inject()
        {
            // override window.postMessage to support reverse bridge
            await _webViewHost.InvokeScriptAsync("eval", "window.postMessage = function(message){ window.chrome.webview.postMessage(message);};");
            await _webViewHost.InvokeScriptAsync("eval", "window.alert = function(message) { postMessage({message:'alert',data:message}) }");
            if (App.Current.RunMinimized)
            {
                await _webViewHost.InvokeScriptAsync("eval", "window.startWithSystem=true;");
            }

            // mark that WebView host is ready
            await _webViewHost.InvokeScriptAsync("eval", "window.HostReady=true;");
            
            await VelderixConsoleLog("injected");
            // Releases OnStart, which waits on this event.
            contentReadyEvent.Set();
            Logger.Log(LogLevel.Debug, "JS Injected");
            
            this.UpdateLayout();
            _webViewHost.Focus();

            // Subscribed here, after injection, so theme changes reach the page only once it can
            // handle them. Removing it first keeps a reload from subscribing it twice.
            SystemEvents.UserPreferenceChanging -= SystemEvents_UserPreferenceChanging;
            SystemEvents.UserPreferenceChanging += SystemEvents_UserPreferenceChanging;

            WebViewScriptsInjected = true;
        }

        private void SystemEvents_UserPreferenceChanging(object? sender, UserPreferenceChangingEventArgs e)
        {
            // The theme update is not awaited; VelderixChangeTheme logs its own failures.
            VelderixChangeTheme(RegistryHelper.isDarkTheme());
        }
        
        /// <summary>
        /// Passes the exception message to the page's error callback when one was named; if that
        /// call fails too, the failure is only logged.
        /// </summary>
        private async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!String.IsNullOrEmpty(onErrorMethod))
                    await _webViewHost.InvokeScriptAsync(onErrorMethod, ex.Message);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "OnError:" + onErrorMethod, e);
            }
        }

        #endregion

        /// <summary>
        /// Shape of every page message: message is the command name, success and error are names of
        /// page functions to call back, and data is the command's payload (a JSON object or a
        /// string).
        /// </summary>
        private class JSMessage
        {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }
            public dynamic data { get; set; }
        }

        /// <summary>
        /// Payload of toggleWindowSize; only state is used when the size is applied.
        /// </summary>
        private class ApiToggleWindowSizeArgs
        {
            public bool? visible;
            public bool state;
        }

        /// <summary>
        /// Payload of wowNotification, passed field by field to the toast service.
        /// </summary>
        private class ApiWOWNotificationArgs
        {
            public string word;
            public string title;
            public string message;
            public string lang;
            public string langName;
        }

        private class ApiHighlightExpressionArgs
        {
            public string highlightedWord = null;
            public string sentence = null;
            public string wordPos = null;
        }

        /// <summary>
        /// Payload of setStorage; a null value means delete the key.
        /// </summary>
        private class ApiSetStorageArgs
        {
            public string name;
            public string value;
        }

        private class ApiGetStorageArgs
        {
            public string name;
        }

        private class ApiSendmailArgs
        {
            public string address;
            public string subject;
            public string message;
        }

        /// <summary>
        /// Payload of settingsUpdated; every field is a string and is applied only when present.
        /// </summary>
        private class ApiSettingsUpdatedArgs
        {
            public string uiLanguage;
            public string hotkey;
            public string appId;
            public string doubleClick;
            public string quickSearch;
            public string UseQSForShortcut;
        }

        private class ApiRegisterArgs
        {
            public LoginTypes loginType;
            public int? eventLocation = null;

            #region Supporting types
            /// <summary>
            /// Login and Mail share the value 1, so both select the Mail branch in ApiRegister; na
            /// (0) is rejected there.
            /// </summary>
            public enum LoginTypes
            {
                na = 0,
                Login = 1,
                Mail = 1,
                FaceBook = 2,
                Google = 3,
                Register = 4,
                Apple = 5
            };
            #endregion
        }

        /// <summary>
        /// AutoResetEvent: one Set releases one WaitOne and then resets.
        /// </summary>
        private AutoResetEvent contentReadyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Every page message sets the current thread's culture from uiLanguage before dispatch.
        /// The handlers are not awaited, so this catch only sees exceptions thrown before their
        /// first await, such as dynamic binding errors when data has an unexpected type; those are
        /// logged and sent to the error callback on a background task.
        /// </summary>
        private void WebViewHost_WebMessageReceived(WebViewHostMessageEventArgs e)
        {
            var msg = JsonConvert.DeserializeObject<JSMessage>(e.Json);
            Logger.Trace("ScriptNotify " + msg.message);

            SetUILang(uiLanguage);
            try
            {
                // Unknown command names fall through and nothing happens.
                switch (msg.message)
                {
                    // native
                    case "close":
                        HideToTray();
                        break;
                    case "exit":
                        ExitWithConfirm();
                        break;
                    case "alert":
                        ApiAlert(msg.data);
                        break;
                    case "check_updates":
                        ApiCheckUpdates(msg.error);
                        break;

                    // velderix API
                    case "register":
                        ApiRegister(msg.data, msg.error);
                        break;
                    case "logout":
                        ApiLogout(msg.error);
                        break;
                    case "notifyLogout":
                        ApiNotifyLogout(msg.error);
                        break;
                    case "notifySettingsUpdated":
                        ApiNotifySettingsUpdated(msg.error, msg.data);
                        break;
                    case "setStorage":
                        ApiSetStorage(msg.data, msg.success, msg.error);
                        break;
                    case "getStorage":
                        ApiGetStorage(msg.data, msg.success, msg.error);
                        break;
                    case "getVersion":
                        ApiGetVersion(msg.success, msg.error);
                        break;
                    case "getTheme":
                        ApiGetTheme(msg.success, msg.error);
                        break;
                    case "sendMail":
                        ApiSendMail(msg.data, msg.success, msg.error);
                        break;
                    case "settingsUpdated":
                        ApiSettingsUpdated(msg.data, msg.success, msg.error);
                        break;
                    case "highlightExpression":
                        ApiHighlightExpression(msg.data, msg.error);
                        break;
                    case "replaceText":
                        // "as string" yields null when data is a JSON object, and
                        // TextSelectionReplace then works with null text.
                        ApiReplaceText(msg.data as string, msg.success, msg.error);
                        break;
                    case "openUrl":
                        ApiOpenUrl(msg.data, msg.error);
                        break;
                    case "wowNotification":
                        ApiWOWNotification(msg.data, msg.error);
                        break;
                    case "checkAutoLoading":
                        ApiCheckAutoLoading(msg.success, msg.error);
                        break;
                    case "turnOnAutoLoading":
                        ApiTurnAutoLoading(true, msg.success, msg.error);
                        break;
                    case "turnOffAutoLoading":
                        ApiTurnAutoLoading(false, msg.success, msg.error);
                        break;
                    case "bringToFront":
                        ApiBringToFront();
                        break;
                    case "toggleWindowSize":
                        ApiToggleWindowSize(msg.data, msg.error);
                        break;
                    case "setWindowTitleColor":
                        ApiSetWindowTitleColor(msg.data, msg.error);
                        break;
                    case "getOfficeInfo":
                        ApiGetOfficeInfo(msg.success, msg.error);
                        break;
                    case "registerAddin":
                        ApiRegisterAddin(msg.data as string, msg.success, msg.error);
                        break;
                    case "unregisterAddin":
                        ApiUnregisterAddin(msg.data as string,msg.success, msg.error);
                        break;
                    case "showTutorialInWord":
                        ApiShowTutorialInWord(msg.error);
                        break;
                    case "setSettingsWidth":
                        ApiSetSettingsWidth(msg.data, msg.error);
                        break;
                    case "reactivateQuickSearch":
                        ApiReactivateQuickSearch(msg.success, msg.error);
                        break;
                    case "getQuickSearchExclusions":
                        ApiGetQuickSearchExclusions(msg.success, msg.error);
                        break;
                    case "deleteQuickSearchExclusion":
                        ApiDeleteQuickSearchExclusions(msg.data as string, msg.success, msg.error);
                        break;
                    case "getClipboardData":
                        ApiGetClipboardData(msg.success, msg.error);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "ScriptNotify " + msg.message, ex);
                
                try
                {
                    if (!String.IsNullOrEmpty(msg.error))
                    {
                        Task.Factory.StartNew(async () =>
                        {
                            await _webViewHost.InvokeScriptAsync(msg.error, ex.Message);
                        });
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the current text selection through the quick search selection source and passes
        /// its text to the success callback; when there is no selection (or no success callback)
        /// the error callback is called with no argument.
        /// </summary>
        private async void ApiGetClipboardData(string onSuccess, string onError)
        {
            var selection = _quickSearchModule?.SelectionSource?.GetTextSelection(true);
            if (!String.IsNullOrEmpty(onSuccess) && selection != null) {
                await _webViewHost.InvokeScriptAsync(onSuccess, selection.Text);
            }
            else if(!string.IsNullOrEmpty(onError))
                await _webViewHost.InvokeScriptAsync(onError);

        }
        
        /// <summary>
        /// Passes the app name to the availability helper's ExcludeUnsupportedApp, then calls the
        /// success callback.
        /// </summary>
        private async void ApiDeleteQuickSearchExclusions(string app, string onSuccess, string onError)
        {
            _qSAvailabilityHelper.ExcludeUnsupportedApp(app);
            if (!String.IsNullOrEmpty(onSuccess))
                await _webViewHost.InvokeScriptAsync(onSuccess);
        }
        /// <summary>
        /// Sends the helper's excluded apps and domains as a JSON string argument.
        /// </summary>
        private async void ApiGetQuickSearchExclusions(string onSuccess, string onError)
        {
            var list = JsonConvert.SerializeObject(_qSAvailabilityHelper.ExcludedAppsAndDomains);
            if (!String.IsNullOrEmpty(onSuccess))
                await _webViewHost.InvokeScriptAsync(onSuccess, list);
        }

        /// <summary>
        /// Opens Tutorial/tutorial-{uiLanguage}.docx from the exe folder with its associated
        /// program, falling back to the English file; e.g. "de" tries tutorial-de.docx, then
        /// tutorial-en.docx.
        /// </summary>
        private async void ApiShowTutorialInWord(string onError)
        {
            try
            {
                var path = Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", uiLanguage));
                if (!System.IO.File.Exists(path))
                {
                    path = Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", "en"));
                }

                await OpenFile(path);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Replies with "true" or "false".
        /// </summary>
        private async void ApiCheckAutoLoading(string onSuccess, string onError)
        {
            try
            {
                var on = IsRegisteredOnStartUp();

                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, on.ToString().ToLower());
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Also called from activation and power resume with null callbacks, and then nothing is
        /// sent to the page.
        /// </summary>
        private async void ApiReactivateQuickSearch(string onSuccess, string onError)
        {
            try
            {
                _quickSearchModule?.AutomationWatcher?.ReactivateQuickSearch();

                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Applies the page's colour as the window background, which also updates the text colour;
        /// a null colour throws and is reported to onError.
        /// </summary>
        private async Task ApiSetWindowTitleColor(string data, string onError)
        {
            try
            {
                BackgroundColor = data;
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// A true state doubles the window width and false restores it.
        /// </summary>
        private async Task ApiToggleWindowSize(JObject data, string onError)
        {
            try
            {
                var args = data.ToObject<ApiToggleWindowSizeArgs>();
          
                ApplySizeWindowButtonState(args.state, args.visible);
            }
            catch (Exception ex)
                {
                await OnApiException(ex, onError);
            }
        }
        
        /// <summary>
        /// Switches between the fixed wide settings width and the normal width.
        /// </summary>
        private async Task ApiSetSettingsWidth(JObject data, string onError)
        {
            try
            {
                var isWide = data.Value<bool>("isWide");
                SetSettingsSize(isWide);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Errors are swallowed; the page gets no reply.
        /// </summary>
        private async void ApiBringToFront()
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
        /// Replies with the state read back from the registry after the change, so the page sees
        /// the real result and not just the requested one.
        /// </summary>
        private async void ApiTurnAutoLoading(bool on, string onSuccess, string onError)
        {
            try
            {
                RegisterOnStartUp(on);

                if (!String.IsNullOrEmpty(onSuccess))
                {
                    var res = IsRegisteredOnStartUp();
                    await _webViewHost.InvokeScriptAsync(onSuccess, res.ToString().ToLower());
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Builds a mailto URI from escaped fields and launches it on a pool thread. The address
        /// keeps a literal "@" (EscapeDataString turns it into %40), and e.g. the subject "a b"
        /// becomes "a%20b".
        /// </summary>
        private async void ApiSendMail(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSendmailArgs>();
                
                var address = Uri.EscapeDataString(args.address ?? "").Replace("%40", "@");
                var subject = Uri.EscapeDataString(args.subject ?? "");
                var body = Uri.EscapeDataString(args.message ?? "");

                await Task.Factory.StartNew(() => Process.Start(string.Format("mailto:{0}?subject={1}&body={2}", address, subject, body)));
                
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
                
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }

        }

        /// <summary>
        /// The name is compared case-insensitively with the known Office apps, and a blank name
        /// registers nothing; success is reported even when nothing matched.
        /// </summary>
        private async void ApiRegisterAddin(string officeAppName, string onSuccess, string onError)
        {
            try
            {
                foreach (var app in Consts.OfficeApps)
                {
                    if (!String.IsNullOrWhiteSpace(officeAppName) && officeAppName.ToLower() == app.ToLower())
                    {
                        OfficeRegistry.RegisterOffice(app);
                    }
                };

                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Unlike registration, the name must match exactly, including case.
        /// </summary>
        private async void ApiUnregisterAddin(string officeAppName, string onSuccess, string onError)
        {
            try
            {
                foreach (var app in Consts.OfficeApps)
                {
                    if (officeAppName == app)
                    {
                        OfficeRegistry.UnregisterOffice(app);
                    }
                };
                
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        
        /// <summary>
        /// For each app flagged true in OfficeParams.Apps, sends an array of {app,
        /// registrationStatus} objects as JSON.
        /// </summary>
        private async void ApiGetOfficeInfo(string onSuccess, string onError)
        {
            try
            {
                var info = JsonConvert.SerializeObject(OfficeParams.Apps.Where(x => x.Value).ToDictionary(x => x.Key, x => IsRegisteredOffice(x.Key)).Select(x => new { app = x.Key, registrationStatus = x.Value }).ToArray());
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, info);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        
        /// <summary>
        /// Version of the executing assembly, e.g. in the four-part "major.minor.build.revision"
        /// form.
        /// </summary>
        private String GetVersion() { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }

        private async void ApiGetVersion(string onSuccess, string onError)
        {
            try
            {
                var ver = GetVersion();

                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, ver ?? "");
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        /// <summary>
        /// Reports the system theme from the registry, not the window's current background.
        /// </summary>
        private async void ApiGetTheme(string onSuccess, string onError)
        {
            try
            {
                var isdark = RegistryHelper.isDarkTheme();

                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, isdark ? "dark" : "light");
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }    
        
        /// <summary>
        /// Shows a word-of-the-day toast through the shared notification service.
        /// </summary>
        private async Task ApiWOWNotification(JObject data, string onError)
        {
            try
            {
                var args = data.ToObject<ApiWOWNotificationArgs>();

                Singleton<NotificationService>.Instance.ShowWOWToast(args.title, args.word, args.message, args.lang, args.langName);

            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        
        private async Task ApiHighlightExpression(JObject data, string onError)
        {
            try
            {
                var args = data.ToObject<ApiHighlightExpressionArgs>();
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// A null value deletes the key, while an empty string is stored as a value.
        /// </summary>
        private async Task ApiSetStorage(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSetStorageArgs>();
                if (args.value == null)
                {
                    await App.LocalStorage.DeleteAsync(args.name);
                }
                else
                {
                    await App.LocalStorage.SetAsync(args.name, args.value);
                }
                
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Replies with "true" or "false" depending on whether the selection was replaced.
        /// </summary>
        private async Task ApiReplaceText(string value, string onSuccess, string onError)
        {
            try
            {
                var success = TextSelectionReplace(value);
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, success.ToString().ToLower());
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// A missing value calls success with no argument, so the page can tell "not set" from an
        /// empty string.
        /// </summary>
        private async Task ApiGetStorage(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiGetStorageArgs>();
                var res = await App.LocalStorage.GetAsync<string>(args.name);
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    if (res == null)
                        await _webViewHost.InvokeScriptAsync(onSuccess);
                    else
                        await _webViewHost.InvokeScriptAsync(onSuccess, res);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Order matters: the field and app culture come first, so the tray menu and tooltips
        /// rebuilt after them pick up strings for the new language.
        /// </summary>
        private void SetUILanguage(string lang)
        {
            uiLanguage = lang;
            App.Current.SetUILang(lang);
            InitNotifyIcon();
            UpdateTooltips();
            _quickSearchModule?.Window?.UpdateTooltips();
        }

        private void UpdateTooltips()
        {
            buttonMinimize.ToolTip      = LocalizationStrings.TooltipButtonMinimize;
            buttonClose.ToolTip         = LocalizationStrings.TooltipButtonClose;
        }

        /// <summary>
        /// Runs an update check on the page's request.
        /// </summary>
        private async Task ApiCheckUpdates(string onError)
        {
            try
            {
                await Updater.Instance.CheckUpdates();
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Applies only the fields that are present: the language is saved to local storage and the
        /// registry, a non-null hotkey (empty too) is registered, UseQSForShortcut is true only for
        /// "true" in any case, and appId is saved both ways. Success is reported before the
        /// broadcast and the quick-search mode update, so failures in those reach onError after
        /// success was already sent.
        /// </summary>
        private async Task ApiSettingsUpdated(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSettingsUpdatedArgs>();

                if (!String.IsNullOrEmpty(args.uiLanguage))
                {
                    SetUILanguage(args.uiLanguage);
                    await App.LocalStorage.SetAsync("UILanguage", args.uiLanguage);
                    RegistryHelper.UpdateRegistrySetting("UILanguage", args.uiLanguage);
                }

                if (args.hotkey != null)
                    await RegisterHotKey(args.hotkey);

                if (!String.IsNullOrEmpty(args.UseQSForShortcut))
                    QuickSearchData.UseQSForShortcut = args.UseQSForShortcut.ToLower() == "true";

                if (!String.IsNullOrEmpty(args.appId))
                {
                    await App.LocalStorage.SetAsync("AppId", args.appId);
                    RegistryHelper.UpdateRegistrySetting("AppId", args.appId);
                };
                if (!String.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);

                await ApiNotifySettingsUpdated("",args.uiLanguage);
                
                _qSAvailabilityHelper.SetQuickSearchMode(args.quickSearch, args.doubleClick);
                
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex);
                await OnApiException(ex, onError);
            }
        }
        /// <summary>
        /// Builds a state value "loc=&lt;eventLocation&gt;" (e.g. "loc=3", or "loc=" when absent),
        /// Base64Url-encodes it, prefixes "&amp;state=" and escapes the result, then fills the
        /// template for the login type with language, location and version and opens it in the
        /// browser.
        /// </summary>
        public async Task ApiRegister(JObject data, string onError)
        {
            try
            {
                var args = data.ToObject<ApiRegisterArgs>();
                if (args.loginType == ApiRegisterArgs.LoginTypes.na)
                    throw new ArgumentException("loginType " + args.loginType.ToString());
                var url = "";
                var ver = GetVersion();

                var stateTokenBase64 = ("loc=" + args.eventLocation).ToBase64UrlString();
                var stateToken = Uri.EscapeDataString("&state=" + stateTokenBase64);

                switch (args.loginType)
                {
                    case ApiRegisterArgs.LoginTypes.Mail:
                        url = string.Format(Consts.AuthVelderixLoginUrlTemplate, uiLanguage, args.eventLocation, ver,
                            stateToken);
                        break;
                    case ApiRegisterArgs.LoginTypes.Register:
                        url = string.Format(Consts.AuthVelderixRegisterUrlTemplate, uiLanguage, args.eventLocation,
                            ver,
                            stateToken);
                        break;
                    case ApiRegisterArgs.LoginTypes.FaceBook:
                        url = string.Format(Consts.AuthFaceBookUrlTemplate, uiLanguage, args.eventLocation, ver,
                            stateToken);
                        break;
                    case ApiRegisterArgs.LoginTypes.Google:
                        url = string.Format(Consts.AuthGoogleUrlTemplate, uiLanguage, args.eventLocation, ver,
                            stateToken);
                        break;
                    case ApiRegisterArgs.LoginTypes.Apple:
                        url = string.Format(Consts.AuthAppleUrlTemplate, uiLanguage, args.eventLocation, ver,
                            stateToken);
                        break;
                }

                await UriHelper.OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Clears the in-memory token, stores an empty token and broadcasts a logout message to
        /// other instances.
        /// </summary>
        private async Task ApiNotifyLogout(string onError)
        {
            try
            {
                App.Current.AuthToken = null;
                await App.LocalStorage.SetAsync("Token", "");
                WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.AUTH_LOGOUT);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Does nothing for a blank language; otherwise passes settings data to the auth server
        /// instance, broadcasts the change and tells the quick search window. The
        /// notifySettingsUpdated message passes its data here as the language.
        /// </summary>
        private async Task ApiNotifySettingsUpdated(string onError, string uiLanguage = "")
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(uiLanguage))
                {
                    App.Current._authServerInstance.SetData(new SettingsData(uiLanguage));
                    WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED);
                    if(_quickSearchModule?.Window != null)
                        await _quickSearchModule.Window.VelderixNotifySettingsUpdated();
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Opens the account logout page in the default browser.
        /// </summary>
        private async Task ApiLogout(string onError)
        {
            try
            {
                await UriHelper.OpenWebUrl("https://account.translator.example/logout");
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private async Task ApiOpenUrl(string url, string onError)
        {
            try
            {
                await UriHelper.OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
 
        /// <summary>
        /// Shows a blocking message box on the UI thread; a null text shows an empty box.
        /// </summary>
        private async Task ApiAlert(string text)
        {
            MessageBox.Show(text ?? "");
        }
        /// <summary>
        /// Every host-to-page call reports failures here, and they are only logged.
        /// </summary>
        private async Task OnVelderixException(Exception ex)
        {
            Logger.Error(ex);
        }

        /// <summary>
        /// Tells the page whether activation came from a hotkey, then moves keyboard focus into the
        /// WebView.
        /// </summary>
        public async Task VelderixActivate(bool byHotKey)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixActivate", byHotKey ? "true" : "false");
                _webViewHost.Focus();
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixChangeTheme(bool isDark)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixTheme", isDark ? "dark" : "light");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }


        private async Task VelderixAuth(string refreshToken, string eventLocation)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixAuth", refreshToken, eventLocation);
                Logger.Debug("'velderixAuth' called");

            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }
        
        /// <summary>
        /// Sends bool.ToString(), i.e. "True" or "False".
        /// </summary>
        private async Task VelderixToggleWindowSize(bool state)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixToggleWindowSize", state.ToString());
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// The message is placed inside double quotes in an eval script; only fixed words ("ready",
        /// "injected") are passed in this class.
        /// </summary>
        private async Task VelderixConsoleLog(string message)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("eval", "console.log(\"" + message + "\")");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }


        private async Task VelderixGetNextNotification(string word)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixGetNextWOWNotification", word);
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Triggered by the app's PropertiesClick event.
        /// </summary>
        private async Task VelderixParameters()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixParameters");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Booleans go to the page as strings; the sixth argument is always empty.
        /// </summary>
        public async Task VelderixTranslate(string word, string sentence = "", bool canInsert = false, string lang = "", bool isFromIcon = false, bool isFromWow = false)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixTranslate", 
                    word, 
                    sentence ?? "", 
                    canInsert.ToString().ToLower(), 
                    lang ?? "", 
                    isFromIcon.ToString().ToLower(), 
                    "",
                    isFromWow ? "true" : "false"
                    );
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Asks the page for its quick-search storage item; TranslateText awaits this when
        /// needSyncQSMode is set.
        /// </summary>
        public async Task GetQsStorageItem()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("getQsStorageItem");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        public async Task OpenSettings()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("openSettings");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        public async Task OpenFeedback()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("openFeedback");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        public async Task VelderixNotifySettingsUpdated()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixNotifySettingsUpdated");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        public async Task VelderixSwitchMode(int nav)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("switchMode", nav.ToString());
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// A null result from the registry counts as not registered.
        /// </summary>
        private bool IsRegisteredOnStartUp()
        {
            return RegistryHelper.IsRegisteredOnStartUp(ShortcutHelper.AutoStartPath).GetValueOrDefault();
        }

        /// <summary>
        /// Turning on writes the quoted autostart path with a -minimized argument; turning off
        /// removes the entry.
        /// </summary>
        private void RegisterOnStartUp(bool on)
        {
            if (on)
                RegistryHelper.InstallMeOnStartUp("\"" + ShortcutHelper.AutoStartPath + "\" -minimized");
            else
            {
                RegistryHelper.RemoveAutoStart();
            }
        }

        /// <summary>
        /// Opens the file with its associated program on a pool thread.
        /// </summary>
        private async Task OpenFile(string path)
        {
            await Task.Factory.StartNew(() => Process.Start(path));
        }

        /// <summary>
        /// Close only hides the window; the process keeps running with its tray icon.
        /// </summary>
        private void HideToTray()
        {
            Hide();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
        }

        /// <summary>
        /// An unconfirmed close shows the exit dialog and is cancelled when the user declines. Past
        /// that point the page is notified, then the tray icon is hidden and disposed, then quick
        /// search is shut down with its errors ignored.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!exitConfirmed)
            {
                if (!ExitConfirm())
                {
                    e.Cancel = true;
                    return;
                }
            }
            
            // Gives the page up to a second to handle its quit call before the tray icon and quick
            // search are torn down. A page that never loaded (Halt) has nothing to tell.
            if (_webViewHost?.IsInitialized == true)
                _webViewHost.InvokeScriptAsync("velderixQuit").Wait(1000);
            notifyIcon.Visible = false;
            notifyIcon.Dispose();

            try
            {
                RemoveQuickSearch();
            }
            catch (Exception ex)
            {
            }

            base.OnClosing(e);
        }


        /// <summary>
        /// Makes the window commands always executable.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// The window's Close command hides to the tray instead of ending the app.
        /// </summary>
        private void CommandBinding_Executed_Close(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            HideToTray();
        }

        private void CommandBinding_Executed_Minimize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Changes the culture of the calling thread only; an unknown culture name throws
        /// CultureNotFoundException.
        /// </summary>
        public void SetUILang(string lang)
        {
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(lang);

            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// Re-entrancy guard: while the dialog is open, another confirmation request returns false,
        /// so that close is cancelled.
        /// </summary>
        bool _exitDialogActive = false;
        /// <summary>
        /// Set from App.RunMinimized in the constructor and cleared by the first activation.
        /// </summary>
        bool _needHide = false;
        /// <summary>
        /// Returns the dialog's choice; a dialog closed without a choice counts as false.
        /// </summary>
        public bool ExitConfirm()
        {
            if (_exitDialogActive)
                return false;
            var msg = new MessageWindow(LocalizationStrings.ExitConfirm_Message, true);
            _exitDialogActive = true;
            var result = msg.ShowDialog().GetValueOrDefault();
            _exitDialogActive = false;
            return result;
        }

        /// <summary>
        /// Set by Exit; ExitWithConfirm passes false so OnClosing asks, while Halt and the named
        /// exit event pass true to skip the prompt.
        /// </summary>
        bool exitConfirmed = false;
        /// <summary>
        /// Remembered so SetSettingsSize can return to double width when leaving the wide settings
        /// view.
        /// </summary>
        bool _isDoubleSize = false;
        /// <summary>
        /// Shared by MainWindow_Loaded, CreateQuickSearch and RegisterHotKey; whichever runs first
        /// creates it.
        /// </summary>
        IHotkeyService _hotkeyService;

        public void ExitWithConfirm()
        {
            Exit(false, false);
        }

        /// <summary>
        /// Stores the restart flag on the app and whether the close is already confirmed, then
        /// calls Close, which OnClosing may still cancel; exceptions from Close are logged.
        /// </summary>
        public void Exit(bool restart = false, bool exitConfirmed = true)
        {
            App.Current.ToRestart = restart;
            this.exitConfirmed = exitConfirmed;
            try
            {
                Logger.Log(LogLevel.Debug, "Before Close");
                Close();
                Logger.Log(LogLevel.Debug, "After Close");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Debug, ex);
            }
        }

        /// <summary>
        /// Width follows isChecked only.
        /// </summary>
        private void ApplySizeWindowButtonState(bool isChecked, bool? visible = null)
        {
            SetWindowSizeDouble(isChecked);
        }
        
        private void CommandBinding_Executed_Size(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Pulls a restored position back inside the current screen when the window loads, e.g. a
        /// position saved on a display that is no longer attached.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            FixOutsideWindowPosition();
        }
        
        /// <summary>
        /// Escape hides the window to the tray instead of closing it.
        /// </summary>
        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Hide();
        }
    }
}
