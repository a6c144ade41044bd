/*
 * Shows a web page in an embedded WebView2 control inside a small popup placed next to the user's
 * text selection, and relays messages between that page and the desktop host.
 * ShowQuickSearchWindow stores the selection data, colours, positions and shows the window, then
 * starts a thread that polls IsReady before calling a page function on the UI dispatcher. IsReady
 * is set when the page posts "documentReady". Messages the page posts arrive as JSON in
 * WebViewHost_WebMessageReceived, which routes each message name to an Api* handler. The page
 * passes the names of its own success and error functions, and results or exception messages are
 * sent back by invoking those names. HideWindow is the shared exit path: it stops the watcher
 * timers, disables the popup hotkeys, clears the page and hides the window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickSearchCore;
using Shared.Common;
using Shared.Common.Enums;
using Shared.Common.Classes;
using Shared.Common.Services;
using Velderix.Common.Utils;
using WebView2Host;

namespace QuickSearchUI
{
    /// <summary>
	/// Interaction logic for QuickSearchWindow.
	/// </summary>
	public partial class QuickSearchWindow : Window
    {
        /// <summary>
        /// GWL_EXSTYLE selects the extended-style slot for GetWindowLong/SetWindowLong.
        /// WS_EX_NOACTIVATE keeps the window from becoming the foreground window when it is
        /// clicked, so the application that holds the selection keeps focus.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register("BackgroundColor", typeof(string), typeof(QuickSearchWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty HeaderColorProperty =
            DependencyProperty.Register("HeaderColor", typeof(string), typeof(QuickSearchWindow), new PropertyMetadata(null));

        private WebViewHost _webViewHost;

        private QuickSearchData _qsData;

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Runs once the native HWND exists, so the handle is valid here. The current extended
        /// style is read and OR-ed with WS_EX_NOACTIVATE, so all other style bits are kept.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);
            
            int exStyle = GetWindowLong(wndHelper.Handle, GWL_EXSTYLE);
            
            exStyle |= WS_EX_NOACTIVATE;
            

            SetWindowLong(wndHelper.Handle, GWL_EXSTYLE, exStyle);
        }

        /// <summary>
        /// A new interop helper is built on each access. The value is IntPtr.Zero until the
        /// window's source has been created.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        public IQuickSearchHost QuickSearchHost { get; set; }

        /// <summary>
        /// Set to true only by ApiDocumentReady and not reset anywhere in this class. The ready
        /// threads started by ShowQuickSearchWindow spin on it.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// Signalled by Inject after the host scripts have been evaluated in the page.
        /// </summary>
        private readonly AutoResetEvent contentReadyEvent = new AutoResetEvent(false);

        public IntPtr ParentHwnd { get; set; }

        public ISelectionSource SelectionSource { get; set; }
        public IWindowPlacementService WindowPlacementService { get; set; }
        public IHotkeyService HotkeyService { get; set; }
        public IAutomationWatcher AutomationWatcher { get; set; }

        public IQuickSearchUiConfig UiConfig { get; set; }

        public IQuickSearchScalingService ScalingService { get; set; }
        public IQuickSearchShellService ShellService { get; set; }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down to its children, so Escape hides the popup
        /// before any child control can handle the key.
        /// </summary>
        private void QuickSearchWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.HideWindow();
            }
        }

        /// <summary>
        /// Calls GetCurrentClassLogger on every access instead of caching the logger.
        /// </summary>
        private static NLog.ILogger Logger
        {
            get { return NLog.LogManager.GetCurrentClassLogger(); }
        }

        /// <summary>
        /// In dark theme this uses the host's colour, falling back to the config's light background
        /// and then "#F3F5F7". Otherwise it is always "#FFFFFF". With no host, UseDarkTheme counts
        /// as false, so the result is white. A string ColorConverter cannot parse throws here.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                var bgC = QuickSearchHost?.BackgroundColor ?? UiConfig?.LightBackgroundColor ?? "#F3F5F7";

                return
                    (Color) ColorConverter
                        .ConvertFromString((QuickSearchHost?.UseDarkTheme ?? false) ? bgC : "#FFFFFF");
            }
        }

        /// <summary>
        /// In dark theme this matches BackgroundColor's dark value. In light theme it uses the
        /// config's QSHeaderColor, or "#F7F9F9" when the config or that value is null.
        /// </summary>
        public Color HeaderColor
        {
            get
            {
                var bgC = QuickSearchHost?.BackgroundColor ?? UiConfig?.LightBackgroundColor ?? "#F3F5F7";

                return
                    (Color)ColorConverter
                        .ConvertFromString((QuickSearchHost?.UseDarkTheme ?? false) ?
                            bgC
                            :
                            (UiConfig?.QSHeaderColor ?? "#F7F9F9")
                        );
            }
        }

        public QuickSearchWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The flag is set before the asynchronous browser setup starts. Repeat calls do nothing,
        /// even if that first setup later fails.
        /// </summary>
        public void InitializeUi()
        {
            if (_browserInitialized) return;
            _browserInitialized = true;
            InitializeBrowser();
        }

        private bool _browserInitialized = false;

        private System.Timers.Timer _closeTimer = new System.Timers.Timer();


        /// <summary>
        /// Runs on a thread-pool thread, so the UI reads are marshalled with Dispatcher.Invoke,
        /// which blocks until h1 and h2 are filled in. It converts a point 50 units right of and
        /// below the window's top-left corner to screen coordinates and asks which HWND lies there.
        /// If that HWND is not this window (another window covers it, or it is hidden), the timer
        /// stops and the popup hides.
        /// </summary>
        private void OnCloseTimerEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            IntPtr h1 = IntPtr.Zero;
            IntPtr h2 = IntPtr.Zero;

            POINT pt = new POINT(0,0);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var point = WindowPlacementService.ConvertToScreen(this.Handle, (int)this.Left+50, (int)this.Top + 50);
                pt = new POINT(point.X, point.Y);
                h1 = WindowFromPoint(pt);
                h2 = Handle;
            });
            if (h1 != h2)
            {
                _closeTimer.Stop();
                this.HideWindow();
            }

        }


        [DllImport("User32.dll")]
        private static extern IntPtr GetTopWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        private static extern IntPtr WindowFromPoint(POINT Point);
        /// <summary>
        /// Uses sequential layout to match the Win32 POINT struct, which WindowFromPoint takes by
        /// value. The implicit operators convert to and from System.Drawing.Point field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public POINT(int x, int y) { X = x; Y = y; }
            public int X;
            public int Y;
            public override string ToString()
            {
                return string.Format("X: {0}, Y: {1}", X, Y);
            }

            public static implicit operator System.Drawing.Point(POINT p)
            {
                return new System.Drawing.Point(p.X, p.Y);
            }

            public static implicit operator POINT(System.Drawing.Point p)
            {
                return new POINT(p.X, p.Y);
            }
        }

        /// <summary>
        /// Shape of every message the page posts. message is the command name, success and error
        /// hold the names of page functions to call back, and data is a Json.NET token. Because
        /// data is dynamic, the handler calls that take it are bound at run time. A payload of the
        /// wrong JSON kind therefore throws a binder exception inside the dispatcher's try block.
        /// </summary>
        private class JSMessage
        {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }
            public dynamic data { get; set; }
        }

        /// <summary>
        /// Both IDs are filled by the OnInitialized callback once the WebView host reports its
        /// browser process.
        /// </summary>
        public int? WebViewProcessId { get; private set; }
        public int? VelderixProcessId { get; private set; }

        /// <summary>
        /// async void, so callers get no task to await. Only WebViewHostInitializationException is
        /// handled here.
        /// </summary>
        private async void InitializeBrowser()
        {
            // Null when the config path is empty or cannot be made into a Uri.
            var source = GetWebViewSource(UiConfig?.PopupRunAppPath);
            // Dev tools: when OpenDevTools is true, AreDevToolsEnabled is left null so the host's
            // default applies; otherwise it is false. The host's default scripts are not injected
            // because Inject supplies the page bridge itself.
            var options = new WebViewHostOptions()
            {
                BrowserExecutableFolder = UiConfig?.WebViewBrowserExecutableFolder,
                UserDataFolder = UiConfig?.WebViewUserDataFolder,
                Source = source,
                Focusable = false,
                DefaultBackgroundColor = System.Drawing.Color.Transparent,
                OpenDevToolsWindow = UiConfig?.OpenDevTools ?? false,
                AreDevToolsEnabled = (UiConfig?.OpenDevTools ?? false) ? (bool?)null : false,
                DisableDefaultContextMenus = true,
                InjectDefaultHostScripts = false,
                IsNavigationAllowed = uri =>
                {
                    // Navigation is allowed only to addresses ending in "index.html" on the source's
                    // scheme, host and port. Any other link the page tries to follow is not loaded
                    // in the popup.
                    return uri != null && uri.EndsWith("index.html") && uri.IsSameOrigin(source);
                },
                OnWebMessageReceived = WebViewHost_WebMessageReceived,
                OnDomContentLoadedAsync = () =>
                {
                    // Runs on every DOMContentLoaded, so each page load gets the bridge scripts
                    // again. Inject is async void and is not awaited.
                    this.Inject();
                    return Task.CompletedTask;
                },
                OnProcessFailedAsync = args =>
                {
                    // Logs the failure and returns a completed task.
                    Logger.Info("WebView Process down => restarting WebView");
                    return Task.CompletedTask;
                },
                OnInitialized = () =>
                {
                    // Records the browser process ID from the host and this process's ID.
                    WebViewProcessId = _webViewHost.BrowserProcessId;
                    VelderixProcessId = Process.GetCurrentProcess().Id;
                }
            };

            // Disposes any earlier host before a new one replaces it.
            _webViewHost?.Dispose();

            this._webViewHost = new WebViewHost(options);
            try
            {
                // The host attaches the WebView to contentGrid.
                await _webViewHost.InitializeAsync(contentGrid);
            }
            catch (WebViewHostInitializationException wex)
            {
                // log exception detail
                if (wex.InnerException != null)
                {
                    Logger.Error(wex.InnerException);
                }

                // A missing runtime shows a dialog and returns without exiting. Every other
                // initialization failure shows an error and exits with code 1.
                if (wex.FailureReason == WebViewHostFailureReason.RuntimeNotFound)
                {
                    Logger.Error(wex);
                    Halt("It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall Velderix.");
                    return;
                }

                Logger.Error($"WebView2 v:{wex.RuntimeVersionInfo ?? string.Empty}; " +
                             $"{wex.FrameworkDescription ?? string.Empty}");
                Logger.Error("CoreWebView2 not initialized");

                this.ShellService?.ShowErrorMessage(
                    "Internal Error in Microsoft WebView. Please reinstall Velderix.", "Error");
                this.ShellService?.ExitApplication(1);
            }
        }

        /// <summary>
        /// A path starting with "http" (which also matches "https") is used as an absolute URI. Any
        /// other path is joined to PopupBaseFolder with "/". For example, base "C:/app/popup" and
        /// path "index.html" give the file URI for C:/app/popup/index.html. A string the Uri
        /// constructor rejects is logged and yields null.
        /// </summary>
        private Uri GetWebViewSource(string runAppPath)
        {
            if (string.IsNullOrWhiteSpace(runAppPath))
                return null;

            try
            {
                if(runAppPath.StartsWith("http"))
                    return new Uri(runAppPath);
                else
                    return new Uri(UiConfig?.PopupBaseFolder + "/" + runAppPath);
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Order matters: the postMessage shim comes first because the alert shim calls
        /// postMessage. The shim forwards to window.chrome.webview.postMessage, the WebView2 bridge
        /// that raises WebViewHost_WebMessageReceived. window.alert becomes a message named
        /// "alert", which ApiAlert handles. HostReady is set last, so the page sees it only after
        /// both shims and the corporate settings exist.
        /// </summary>
        private async void Inject()
        {
            await _webViewHost.InvokeScriptAsync("eval",
                new[] { @"window.postMessage = function(message){ window.chrome.webview.postMessage(message);};" });

            await _webViewHost.InvokeScriptAsync("eval",
                new[]
                {
                    "window.alert = function(message) { postMessage({message:'alert',data:message}) }"
                });

            // The settings string is concatenated into script source, so it must be a valid
            // JavaScript expression or the eval fails.
            if (!string.IsNullOrEmpty(UiConfig?.CorporateSettingsJson))
            {
                await _webViewHost.InvokeScriptAsync("eval",
                    new[] { "window.CorporateSettings=" + UiConfig.CorporateSettingsJson + ";" });
            }

            
            await _webViewHost.InvokeScriptAsync("eval",
                new[] { "window.HostReady=true;" });

            await this.VelderixConsoleLog("injected");

            this.contentReadyEvent.Set();

            Logger.Debug("JS Injected");
        }    

        /// <summary>
        /// The message is placed between double quotes without escaping, so callers must pass text
        /// with no double quotes or backslashes. Script failures are logged instead of thrown.
        /// </summary>
        private async Task VelderixConsoleLog(string message)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("eval",
                    new[] {"console.log(\"" + message + "\")"});
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Contains no await; it only logs the exception.
        /// </summary>
        private async Task OnVelderixException(Exception ex)
        {
            Logger.Error(ex);
        }

        /// <summary>
        /// Shows the message in a dialog with an empty caption, then returns control to the caller.
        /// </summary>
        private void Halt(string message)
        {
            ShellService?.ShowDialogMessage(message, "");
        }

        /// <summary>
        /// Message names not listed in the switch are ignored. Handlers that return Task are not
        /// awaited here, so their own errors go through OnApiException rather than this catch. The
        /// catch handles binder errors and exceptions from the synchronous handlers and HideWindow.
        /// </summary>
        private void WebViewHost_WebMessageReceived(WebViewHostMessageEventArgs e)
        {
            var o = JsonConvert.DeserializeObject<JSMessage>(e.Json);

            Logger.Trace("ScriptNotify " + o.message);

            try
            {
                switch (o.message)
                {
                    case "alert":
                        {
                            this.ApiAlert(o.data);
                            break;
                        }
                    case "documentReady":
                        {
                            this.ApiDocumentReady();
                            break;
                        }
                    case "replaceText":
                        {
                            this.ApiReplaceText(o.data, o.success, o.error);
                            break;
                        }
                    case "openApp":
                        {
                            this.ApiOpenApp(o.data);
                            break;
                        }
                    case "disableQuickSearch":
                        {
                            this.ApiDisableQuickSearch(o.data);
                            break;
                        }
                    case "openFeedback":
                        {
                            this.ApiOpenFeedback();
                            break;
                        }
                    case "openSettings":
                        {
                            this.ApiOpenSettings();
                            break;
                        }
                    case "setHeight":
                        {
                            this.ApiSetHeight(o.data);
                            break;
                        }
                    case "setWidth":
                        {
                            this.ApiSetWidth(o.data);
                            break;
                        }
                    case "notifySettingsUpdated":
                        {
                            this.ApiNotifySettingsUpdated(o.error);
                            break;
                        }
                    case "register":
                        {
                            this.ApiRegister(o.data, o.error);
                            break;
                        }
                    case "closeWindow":
                        {
                            this.ApiCloseWindow();
                            break;
                        }
                    case "quitVelderix":
                        {
                            this.HideWindow();
                            this.QuickSearchHost?.ExitWithConfirm();
                            break;
                        }
                    // Despite the message name, the payload is stored as the host's LastQsMode.
                    case "getQsStorageItem":
                        {
                            this.ApiQsModeChanged(o.data);
                            break;
                        }
                    case "openUrl":
                        {
                            this.ApiOpenUrl(o.data,o.error);
                            break;
                        }
                }
            }
            catch(Exception ex)
            {
                // If the message named an error callback, that page function is invoked
                // asynchronously on the dispatcher with the exception text. Any failure while
                // queuing that call is swallowed.
                Logger.Log(NLog.LogLevel.Error, "ScriptNotify " + o.message, ex);
                try
                {
                    if (!string.IsNullOrEmpty(o.error))
                    {
                         Dispatcher.InvokeAsync(async () =>
                        {
                            await _webViewHost.InvokeScriptAsync(o.error, new string[] { ex.Message});
                        });
                        
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// A null payload sets LastQsMode to null. Exceptions are swallowed.
        /// </summary>
        private void ApiQsModeChanged(object data)
        {
            try
            {
                if (QuickSearchHost != null)
                {
                    this.QuickSearchHost.LastQsMode = data?.ToString();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The popup hides before the URL opens. A failure is reported to the page's onError
        /// function.
        /// </summary>
        private async Task ApiOpenUrl(string url,string onError)
        {
            try
            {
                this.HideWindow();
                await this.ShellService.OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await this.OnApiException(ex, onError);
            }
        }

        private void ApiCloseWindow()
        {
            this.HideWindow();
        }

        /// <summary>
        /// Does nothing when no callback name is given. A failure while invoking the callback is
        /// logged and not rethrown, so error reporting never throws.
        /// </summary>
        private async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(onErrorMethod))
                {
                    await _webViewHost.InvokeScriptAsync(onErrorMethod, new []
                    {
                        ex.Message
                    });
                }
            }
            catch (Exception ex2)
            {
                Logger.Log(NLog.LogLevel.Error, "OnError:" + onErrorMethod, ex2);
            }
        }

        private void ApiAlert(string text)
        {
            this.ShellService?.ShowDialogMessage(text ?? "", "");
        }

        private void ApiDocumentReady()
        {
            IsReady = true;
        }

        /// <summary>
        /// Reads "text", passes it through _qsData.PrepareTextToReplace and writes it over the
        /// selection in ParentHwnd. The boolean result goes to onSuccess as "true" or "false". The
        /// window hides afterwards whether the replacement succeeded or threw. Requires _qsData,
        /// which ShowQuickSearchWindow sets.
        /// </summary>
        private async Task ApiReplaceText(JContainer o, string onSuccess, string onError)
        {
            try
            {
                var replacementText = o.Value<string>("text");

                replacementText = this._qsData.PrepareTextToReplace(replacementText);


                var success =
                    SelectionSource.ReplaceTextSelection(ParentHwnd, replacementText);

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await _webViewHost.InvokeScriptAsync(onSuccess, new []
                    {
                        success.ToString().ToLower()
                    });
                }
            }
            catch (Exception ex)
            {
                await this.OnApiException(ex, onError);
            }

            this.HideWindow();
        }

        /// <summary>
        /// Missing fields default to an empty string, except tab, which defaults to "1". The
        /// editable flag passed on is the inverse of IsSelectionReadOnly. The app is brought to
        /// front only after the host call completes.
        /// </summary>
        private async Task ApiOpenApp(JContainer o)
        {
            string text = o.Value<string>("text") ?? string.Empty;
            string tab = o.Value<string>("tab") ?? "1";
            string lang = o.Value<string>("lang") ?? string.Empty;
            string target = o.Value<string>("target") ?? string.Empty;
            string qsRephrase = o.Value<string>("qsRephrase") ?? string.Empty;

            this.HideWindow();
                
            if (this.QuickSearchHost != null)
                await this.QuickSearchHost.QSShowMore(tab, text, "",
                    (this._qsData.IsSelectionReadOnly == false), lang, target, this._qsData.QSSource, qsRephrase, this._qsData);

           
            this.ShellService?.BringAppToFront();
        }

        /// <summary>
        /// The popup hides first, then the raw payload and error callback name go to the host.
        /// </summary>
        private async Task ApiRegister(JObject o, string onError)
        {

            this.HideWindow();

            // notify quicksearch host
            if (this.QuickSearchHost != null)
                await this.QuickSearchHost.ApiRegister(o, onError);
            
        }

        /// <summary>
        /// Nothing happens when "mode" is absent or null. Any integer present is cast to
        /// QuickSearchModeEnum and applied to the current app and domain, and then the host is told
        /// that settings changed.
        /// </summary>
        private async Task ApiDisableQuickSearch(JContainer o)
        {
            int? mode = o.Value<int?>("mode");
            if (mode.HasValue)
            {
                QuickSearchAvailabilityHelper.DisableQSForAppOrDomain((QuickSearchModeEnum)mode.Value, this._qsData.AppName, this._qsData.DomainName);

                if (this.QuickSearchHost != null)
                    await this.QuickSearchHost.VelderixNotifySettingsUpdated();
            }
        }

        private async Task ApiOpenFeedback()
        {
            this.HideWindow();
            this.ShellService?.BringAppToFront();
            if (this.QuickSearchHost != null)
                await this.QuickSearchHost.OpenFeedback();
        }

        private async Task ApiOpenSettings()
        {
            HideWindow();
            this.ShellService?.BringAppToFront();
            
            if (this.QuickSearchHost != null)
                await this.QuickSearchHost.OpenSettings();
        }

        /// <summary>
        /// A missing height defaults to 229. The value is multiplied by the app scaling and 26 is
        /// added; for example, 300 at scaling 1.5 gives 476. The position is then pulled back onto
        /// the screen.
        /// </summary>
        private void ApiSetHeight(JContainer o)
        {
            var height = o.Value<int?>("height") ?? 229;
            this.Height = (height * (ScalingService?.CurrentScaling ?? 1.0)) + 26.0;
            this.FixOutsideWindowPosition();
        }

        /// <summary>
        /// A missing width defaults to 229. The value is multiplied by the app scaling and 30 is
        /// added; for example, 450 at scaling 1.25 gives 592.5.
        /// </summary>
        private void ApiSetWidth(JContainer o)
        {
            var width = o.Value<int?>("width") ?? 229;
            this.Width = (width * (ScalingService?.CurrentScaling ?? 1.0)) + 30.0 ;
            this.FixOutsideWindowPosition();
        }

        private async Task ApiNotifySettingsUpdated(string onError)
        {
            if (QuickSearchHost != null)
            {
                try
                {
                    await QuickSearchHost.VelderixNotifySettingsUpdated();
                }
                catch (Exception ex)
                {
                    await this.OnApiException(ex, onError);
                }
            }
        }


        /// <summary>
        /// Every argument is passed as a string in the fixed order the page function expects. The
        /// source flag comes from _qsData.QSSource, not from the qSSources parameter.
        /// QuickSearchKey maps to "true", NotFromQuickSearchKey to "false" and any other value to
        /// "hotkey". The mode is sent as its integer value.
        /// </summary>
        public async Task VelderixTranslate(string text, bool isReadOnly, string appName, QSSources qSSources,
            string initialText, string sentence, string url, string pageTitle, string appOrDomainNameForSettings,
            string appOrDomainNameForGA, string lang, QSModes qsMode)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixTranslate", new[]
                {
                    text,
                    isReadOnly ? "true" : "false",
                    appName,
                    _qsData.QSSource== QSSources.QuickSearchKey?"true":_qsData.QSSource== QSSources.NotFromQuickSearchKey?"false":"hotkey",
                    initialText,
                    sentence,
                    url,
                    pageTitle,
                    appOrDomainNameForSettings,
                    appOrDomainNameForGA,
                    lang,
                    ((int)qsMode).ToString()
                });
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Sends the current selection context from _qsData, with the read-only and source flags
        /// encoded as in the translate call.
        /// </summary>
        public async Task VelderixSettings()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixSettings", new[]
                {
                    _qsData.AppOrDomainNameForGA,
                    _qsData.AppOrDomainNameForSettings,
                    _qsData.IsSelectionReadOnly?"true":"false",
                    _qsData.QSSource==QSSources.QuickSearchKey?"true":_qsData.QSSource== QSSources.NotFromQuickSearchKey?"false":"hotkey",
                    _qsData.AppName,
                    _qsData.BrowserUrl,
                });
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Skipped while the host is missing or not yet initialized, so it can be called before the
        /// browser exists.
        /// </summary>
        public async Task VelderixNotifySettingsUpdated()
        {
            try
            {
                if(_webViewHost?.IsInitialized ?? false)
                    await _webViewHost.InvokeScriptAsync("velderixNotifySettingsUpdated",
                        Array.Empty<object>());
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }
        public async Task VelderixClean()
        {
            try
            {
                if (_webViewHost?.IsInitialized ?? false)
                    await _webViewHost.InvokeScriptAsync("velderixClean",
                        Array.Empty<object>());
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }

        /// <summary>
        /// On the first show, SetWindowPos places the window after ParentHwnd in the z-order; later
        /// shows use the topmost handle.
        /// </summary>
        private bool _wasShown = false;

		/// <summary>
		/// Returns without showing anything when the data is null or its text is blank. Show must
		/// run before placement is computed, because placement and SetWindowPos need the HWND. The
		/// start position is 15 px left of the selection's left edge and 15 px above its bottom:
		/// selection top 500 and height 20 give top 505.
		/// </summary>
		public void ShowQuickSearchWindow(bool showSettings, string language, QuickSearchData qsData)
		{
			if (qsData == null || string.IsNullOrWhiteSpace(qsData.Text))
				return;

            this._qsData = qsData;
            this._qsData.DetectedLanguage = language;

            ParentHwnd = this._qsData.Hwnd;
            this.contentGrid.Background = new SolidColorBrush(this.BackgroundColor);
            this.QuickSearchBorder.Background = new SolidColorBrush(this.BackgroundColor);
            this.QsHeader.Background = new SolidColorBrush(this.HeaderColor);

            this.Show();

            var placement = WindowPlacementService.GetPlacementInfo(this, this.Handle);
			// Both dimensions are scaled by DpiScaleY.
			int width = Convert.ToInt32(QuickSearchDefaultWidth * placement.DpiScaleY);
			int height = Convert.ToInt32(QuickSearchDefaultHeight * placement.DpiScaleY);
            var left = Convert.ToInt32(this._qsData.LastSelectionLeft - 15);
            var top = Convert.ToInt32(this._qsData.LastSelectionTop + this._qsData.LastSelectionHeight - 15);

            // adjust top to relocate if have space
            top = fixInitialTopPosition(top);
            enableHotkeys(true);
            // Position and size here are passed to SetWindowPos together with the z-order handle
            // chosen by _wasShown.
            WindowPlacementService.SetWindowPos(this.Handle, _wasShown ? WindowPlacementService.TopmostHandle : this.ParentHwnd, left, top, width, height);
            _wasShown = true;

            this.Topmost = true;
            if (qsData.QSMode != QSModes.Sticky)
            {
                this.Topmost = false;
            }

            this.FixOutsideWindowPosition();


            // The new thread polls IsReady every 100 ms and then calls the page through the
            // dispatcher. If the page never posts documentReady, the thread keeps polling.
            var t = showSettings
                ? new Thread(doWindowReadySettings)
                : new Thread(doWindowReadyTranslate);
            t.Start();
        }

        /// <summary>
        /// The Escape hotkey and each quick-search hotkey are switched together. With no hotkey
        /// service this does nothing.
        /// </summary>
        private void enableHotkeys(bool enable)
        {
            if (HotkeyService == null)
                return;

            HotkeyService?.SetEnabled(VelderixHotkeys.VelderixHotkey_QuickSearchEscape, enable);

            foreach (var hkey in QuickSearchHotkeyDefinition.GetQuickSearchHotkeys())
            {
               HotkeyService?.SetEnabled(hkey.Hotkey, enable);
            }
        }

        /// <summary>
        /// Runs off the UI thread and marshals the page call to the dispatcher, because WebView2
        /// calls must run on its UI thread. _qsData is read when the dispatched call runs, so data
        /// from a newer show replaces older data.
        /// </summary>
        private void doWindowReadyTranslate()
        {
            while (!this.IsReady)
                Thread.Sleep(100);

            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await this.VelderixTranslate(
                this._qsData.Text,
                this._qsData.IsSelectionReadOnly,
                this._qsData.AppName,
                this._qsData.QSSource,
                this._qsData.InitialText,
                this._qsData.Sentence,
                this._qsData.BrowserUrl,
                this._qsData.BrowserTitle,
                
                this._qsData.AppOrDomainNameForSettings,
                this._qsData.AppOrDomainNameForGA,
                this._qsData.DetectedLanguage,
                this._qsData.QSMode
                );

                this._webViewHost?.InvalidateVisual();
            });
        }

		/// <summary>
		/// Same wait-then-dispatch pattern as the translate thread, but it calls the page's
		/// settings function.
		/// </summary>
		private void doWindowReadySettings()
		{
			while (!this.IsReady)
				Thread.Sleep(100);

			Application.Current.Dispatcher.InvokeAsync(async () =>
			{
				await this.VelderixSettings();
                this._webViewHost?.InvalidateVisual();
			});
		}

		/// <summary>
		/// Working-area values are divided by the DPI scale to convert pixels into WPF units. Left
		/// is clamped inside the working area. If the top is above the work area, or the top plus a
		/// fixed 414 passes the bottom, or the top is above the selection, the window moves 10
		/// units above the selection, but never above 0. Example: DPI 1.25 and selection top 1000
		/// px give 800; with Height 255 the new top is 535. Requires _qsData.
		/// </summary>
		private void FixOutsideWindowPosition()
        {
            var placement = WindowPlacementService.GetPlacementInfo(this, this.Handle);

			if (this.Left < placement.WorkingAreaLeft / placement.DpiScaleX)
				this.Left = placement.WorkingAreaLeft / placement.DpiScaleX;

			if (this.Left + this.Width > placement.WorkingAreaRight / placement.DpiScaleX)
				this.Left = (placement.WorkingAreaRight / placement.DpiScaleX) - this.Width;

            if (this.Top < placement.WorkingAreaTop/ placement.DpiScaleY ||
                this.Top + 414 > placement.WorkingAreaBottom / placement.DpiScaleY ||
                this.Top < this._qsData.FirstSelectionTop/ placement.DpiScaleY)
            {
                var possibleTopPosWhenWindowIsOver = this._qsData.FirstSelectionTop / placement.DpiScaleY - this.Height-10; // 10 pixels of space

                if (possibleTopPosWhenWindowIsOver < 0)
                    possibleTopPosWhenWindowIsOver = 0;

                this.Top = possibleTopPosWhenWindowIsOver;
            }
        }

        /// <summary>
        /// Works in physical pixels. If the tallest possible popup would pass the working-area
        /// bottom, the top moves above the selection by (min height − 10) × DPI, clamped at 0.
        /// Example at scaling and DPI 1: max height 426, top 800, bottom 1040; 1226 is past the
        /// bottom, so a selection top of 780 gives 780 − 245 = 535.
        /// </summary>
        private int fixInitialTopPosition(int top)
        {
            var placement = WindowPlacementService.GetPlacementInfo(this, this.Handle);

			double tallestPopupBottom = (QuickSearchWindowMaxHeight*placement.DpiScaleY) +top;

            if (tallestPopupBottom > placement.WorkingAreaBottom)
            {
                top = this._qsData.FirstSelectionTop - (int)((QuickSearchWindowMinHeight-10) * placement.DpiScaleY);

                // here is the TOP fix
                if (top < 0)
                    top = 0;
            }

            return top;
        }

        /// <summary>
        /// Sizes are in WPF units: a base size times the app scaling, plus 26 for heights or 30 for
        /// widths. At scaling 1.0 the minimum and default height is 255, the maximum height 426 and
        /// the default width 480.
        /// </summary>
        public double QuickSearchWindowMinHeight
            =>  229 * (ScalingService?.CurrentScaling ?? 1.0) + 26;
        public double QuickSearchWindowMaxHeight
            => 400 * (ScalingService?.CurrentScaling ?? 1.0) + 26;
        public double QuickSearchDefaultHeight
            => 229 * (ScalingService?.CurrentScaling ?? 1.0) + 26;
        public double QuickSearchDefaultWidth
            => 450 * (ScalingService?.CurrentScaling ?? 1.0) + 30;

        public QSAvailabilityHelper QuickSearchAvailabilityHelper { get; set; } 


        /// <summary>
        /// Delegates to the shared tooltip strings instance.
        /// </summary>
        public void UpdateTooltips()
        {
            TooltipsStrings.Instance.UpdateTooltips();
        }

        /// <summary>
        /// Can be called from any thread: the UI steps go through Dispatcher.Invoke, which blocks.
        /// Invoke returns the page-clean task without awaiting it, so the cleanup may still be
        /// running when Hide executes. The width is reset to 480.
        /// </summary>
        public void HideWindow()
        {
            AutomationWatcher?.StopTimers();
            enableHotkeys(false);

            this.Dispatcher.Invoke(this.VelderixClean);

            this.Dispatcher.Invoke(() =>{ return this.Width = 480; });
            this.Dispatcher.Invoke(this.Hide);
        }

        /// <summary>
        /// Uses the watcher's current selection data if there is one, otherwise the last data
        /// shown. It passes an empty language, and exceptions are logged.
        /// </summary>
        public async Task OpenSettings()
        {
            try
            {
                ShowQuickSearchWindow(true, "",AutomationWatcher?.CurrentQuickSearchData ?? this._qsData);
            }
            catch (Exception ex)
            {
                await this.OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Marshals to the dispatcher. A visible window forwards the hotkey's display name to the
        /// page, with "Space" sent as a literal space character. The script call is not awaited.
        /// </summary>
        public void OnQSKeyPressed(VelderixHotkeys hotkey)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.IsVisible == false)
                {
                    // if we are arrived here and window is not visible
                    // disable keyhook by wm timer
                    enableHotkeys(false);
                    return;
                }

                var key = HotkeyService?.GetKeyStringFriendly(hotkey) ?? string.Empty;

                if (key == "Space")
                    key = " ";

                _webViewHost.InvokeScriptAsync("velderixShortcut", new[]
                {
                    key
                });
            });
        }
    }
}
