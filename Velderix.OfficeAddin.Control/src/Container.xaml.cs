/*
 * Hosts a WebView2 page inside a WPF user control and serves as the add-in's pane for Word,
 * Outlook or PowerPoint, passing calls both ways between that page and the Office document. The
 * page posts JSON messages; WebViewHost_WebMessageReceived routes each one by its "message" field
 * to an Api* handler. Each handler replies by invoking the JavaScript function named in the
 * message's success or error field. InitDocumentAnalysis splits the document or slides into
 * sentence ranges held in RangesList, and later get, replace and highlight calls find those ranges
 * by Id. Host-to-page notifications go through the Velderix* wrappers, and cross-process
 * notifications arrive as a registered broadcast message whose payload is read with AuthMmfClient.
 * A SpeechSynthesizer reads text aloud and moves the selection along, while contentReadyEvent
 * holds back visibility and ribbon calls until the page scripts are injected.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Fluent;
using Velderix.Addin;
using Velderix.Common;
using Velderix.Common.Helpers;
using Velderix.Common.Services;
using Velderix.Common.Utils;
using Velderix.OfficeAddin.Helpers;
using Shared.Common.Services;
using WebView2Host;






#pragma warning disable CA2231





namespace Velderix.OfficeAddin.Control {
    /// <summary>
    /// Interaction logic for Container.xaml
    /// </summary>
    /// <exclude />
    [ComVisible(false)]
    public partial class Container : System.Windows.Controls.UserControl, IDisposable {

        /// <summary>
        /// Reports whether an active document window is available and supplies the Outlook
        /// end-of-document search type; it also receives WMSenderId before a mode-switch broadcast
        /// is sent.
        /// </summary>
        readonly private IOfficeWindow officeWindow;
        /// <summary>
        /// Created in ListenBroadCastMessages; Dispose destroys its handle so no more broadcast
        /// messages reach this instance.
        /// </summary>
        private WindowsMessageListenerService _wmListener;
        /// <summary>
        /// Created in InitializeBrowser, and every call into the page goes through it; Dispose sets
        /// it to null.
        /// </summary>
        private WebViewHost _webViewHost;



        /// <summary>
        /// Raised at the end of Inject, after contentReadyEvent has been signalled, so handlers can
        /// already call page scripts.
        /// </summary>
        public event EventHandler ContentReady;
        /// <summary>
        /// Source of the WindowSelectionChanged stream that InitEvents subscribes to; assigned in
        /// the constructor before InitEvents runs.
        /// </summary>
        HostApplicationEvents _events;


        #region General Infrastructure

        /// <summary>
        /// Fetches the logger again on every access instead of storing it in a field.
        /// </summary>
        private NLog.ILogger Logger {
            get { return NLog.LogManager.GetCurrentClassLogger(); }
        }

        /// <summary>
        /// App-wide storage from which this control reads the "UILanguage", "AppId" and "Token"
        /// entries.
        /// </summary>
        internal static Velderix.Common.Services.ILocalStorageService LocalStorage =>
            Velderix.App.LocalStorage;

        /// <summary>
        /// Identifier WMSender assigns to this control; outgoing broadcasts carry it, and the
        /// listener compares it to drop messages this instance sent itself.
        /// </summary>
        private long WMSenderId => WMSender.GetSenderId(this);

        /// <summary>
        /// Both Document and Presentation come from the same OfficeDocument in the constructor;
        /// code checks IsPowerPoint or null before using either one.
        /// </summary>
        private NetOffice.WordApi.Document Document { get; }

        private NetOffice.PowerPointApi.Presentation Presentation { get; }

        private bool IsPowerPoint => officeAppInfo.IsPowerPoint;

        private IOfficeApplicationInfo officeAppInfo { get; }

        private string AppPath = AppConfig.RunAppPath;

        private object lockObj = new object();

        /// <summary>
        /// Maps exact sentence text to data the page stored through setSentenceCache; getSentence
        /// returns it as "suggestion", so identical sentences share one entry.
        /// </summary>
        private ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Upper bound in milliseconds that background waits block for script injection; WaitOne
        /// returns false on timeout and the caller carries on regardless.
        /// </summary>
        private int contentReadyWaitMs = 5000;

        /// <summary>
        /// Manual-reset event that stays signalled once Inject completes. Dispose sets it to null,
        /// which makes OnVisibilityChanged return early and makes the null-conditional waits in
        /// other code no-ops.
        /// </summary>
        private ManualResetEvent contentReadyEvent = new ManualResetEvent(false);

        /// <summary>
        /// Writes RibbonStateData to shared memory before the mode-switch broadcast, so receivers
        /// can read the new mode.
        /// </summary>
        private AuthMmfServer _authServerInstance = new AuthMmfServer();

        /// <summary>
        /// Pushing false disables selection notifications at once; pushing true re-enables them
        /// only after 500 ms with no further value (see InitEvents).
        /// </summary>
        readonly Subject<bool> onSelectionChangedEventEnabled = new Subject<bool>();

        /// <summary>
        /// Read by the WindowSelectionChanged handler; it becomes true again only through the
        /// throttled branch of onSelectionChangedEventEnabled.
        /// </summary>
        bool selectionChangedEventEnabledFlag;

        /// <summary>
        /// Table-of-contents ranges, rebuilt on each Word analysis; sentences lying inside them are
        /// left out of RangesList.
        /// </summary>
        private List<XRange> skipRanges = new List<XRange>();

        /// <summary>
        /// Null until the first analysis, then replaced with a new list by every
        /// InitDocumentAnalysis call, so an Id taken from an earlier analysis may no longer be
        /// found.
        /// </summary>
        private List<XRange> RangesList;

        /// <summary>
        /// Created in InitSpeech; its SpeakProgress and SpeakCompleted handlers read the
        /// _SpeakText* fields below.
        /// </summary>
        private SpeechSynthesizer _synth;
        /// <summary>
        /// Chooses how progress and completion are handled: id sends word data to the page, while
        /// selection and allFromCursor move the document selection.
        /// </summary>
        private SpeakTextModes _SpeakTextMode;
        /// <summary>
        /// Document range being read aloud; its Start is added to each progress character position
        /// to find the spoken word in the document.
        /// </summary>
        private XRange _SpeakTextRange;
        /// <summary>
        /// Last Word range selected during speech; when a word has to be searched for, the search
        /// starts no earlier than this range's end.
        /// </summary>
        private NetOffice.WordApi.Range _SpeakTextRangeLast;
        /// <summary>
        /// Index of the last PowerPoint word selected, kept so the same word is not selected again
        /// on every progress event.
        /// </summary>
        private int? _SpeakTextLastIndex;
        private IDisposable _onSelectionChangedEventSubscription;

        /// <summary>
        /// Loads only the XAML; no browser, selection events, broadcast listener or synthesizer are
        /// created, so members that need them are not ready.
        /// </summary>
        public Container() {
            InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent must run before InitializeBrowser because the browser attaches to
        /// parentContainer from the XAML. InitializeBrowser is async void and returns at its first
        /// await, so events, the listener and speech are set up while WebView2 is still starting.
        /// </summary>
        public Container(HostApplicationEvents events, OfficeDocument doc, IOfficeApplicationInfo officeAppInfo, IOfficeWindow officeWindow) {
            this.officeWindow = officeWindow;
            this.officeAppInfo = officeAppInfo;
            _events = events;
            Document = doc.AsWordDocument;
            Presentation = doc.AsPowerPointPresentation;
            InitializeComponent();
            InitializeBrowser();
            InitEvents();
            ListenBroadCastMessages();
            InitSpeech();
        }


        /// <summary>
        /// Cancels _cts, releases the event and the synthesizer, destroys the listener handle and
        /// finally disposes the host, ignoring any exception from that last step. Setting
        /// contentReadyEvent to null stops later visibility and command waits.
        /// </summary>
        public void Dispose() {
            _cts.Cancel();
            contentReadyEvent?.Dispose();
            contentReadyEvent = null;
            _synth?.Dispose();
            _wmListener?.DestroyHandle();
            try {
                _webViewHost?.Dispose();
                _webViewHost = null;
            }
            catch (Exception) {
            }
        }


        /// <summary>
        /// Registers one named window message and ignores every other name. Messages whose non-zero
        /// SenderId equals this instance's id are dropped, so an instance does not handle its own
        /// broadcasts; a SenderId of 0 is always handled.
        /// </summary>
        private void ListenBroadCastMessages() {
            string name = "VelderixGlobalMessage";
            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(name);
            _wmListener.Message += (s, e) => {
                if (e.Name != name)
                    return;
                if (e.SenderId != 0L && e.SenderId == WMSenderId)
                    return;
                // Reads the AuthData that another instance left in shared memory and passes its
                // code to the page. Only the instance whose _authInitiator matches, which is the
                // one that started the login in ApiLogin, brings its window to the front.
                if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.AUTH) {
                    using (var client = new AuthMmfClient()) {
                        var auth = client.TryGet<AuthData>();
                        if (auth.HasValue) {
                            VelderixAuth(auth.Value.Code, false);
                            if (auth.Value.AuthInitiator == _authInitiator) {
                                ForceCurrentWindowIntoForeground();
                            }
                        }
                    }
                }
                else if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifyLogout) {
                    // Logout broadcast from another instance; the page is told to log out as well.
                    VelderixNotifyLogout();
                }
                else if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED) {
                    // Applies the shared UiLang to this thread's culture and uiLanguage, then
                    // passes it to the page.
                    using (var client = new AuthMmfClient()) {
                        var settings = client.TryGet<SettingsData>();
                        if (settings.HasValue) {
                            SetUILang(settings.Value.UiLang);
                            VelderixNotifySettingsUpdated(settings.Value.UiLang);
                        }
                    }
                }
            };
        }


        /// <summary>
        /// SW_SHOW is the Win32 ShowWindow command value 5. SetForegroundWindow is called only when
        /// ShowWindow returns true, which for that call means the window was already visible.
        /// </summary>
        public void ForceCurrentWindowIntoForeground() {
            const int SW_SHOW = 5;
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            if (WinApiStatics.ShowWindow(hwnd, SW_SHOW)) {
                WinApiStatics.SetForegroundWindow(hwnd);
            }
        }


        /// <summary>
        /// The throttle sits before the filter, so every value restarts the 500 ms timer. Example:
        /// false at 0 ms clears the flag at once; true at 10 ms sets it at 510 ms; but a false at
        /// 300 ms drops that pending true, and a later true is needed.
        /// </summary>
        void InitEvents() {
            selectionChangedEventEnabledFlag = true;
            onSelectionChangedEventEnabled
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Where(x => x)
                .Subscribe(enabled => {
                    this.selectionChangedEventEnabledFlag = true;
                });
            onSelectionChangedEventEnabled
                .Where(x => !x)
                .Subscribe(enabled => {
                    this.selectionChangedEventEnabledFlag = false;
                });
            // Forwards selection changes to the page only while notifications are enabled. In
            // PowerPoint only text selections count; in Word only selections in this control's own
            // Document count, so panes of other documents stay quiet. Dispatcher.Invoke runs the
            // call on the UI thread and returns its Task, which is awaited.
            _events.WindowSelectionChanged.Subscribe(async (sel) => {
                if (this.selectionChangedEventEnabledFlag) {
                    if (sel.IsPowerPoint) {
                        if (sel.AsPowerPointPresentationSelection?.Type == NetOffice.PowerPointApi.Enums.PpSelectionType.ppSelectionText) {
                            await this.Dispatcher.Invoke(() => this.VelderixSelectionChanged());
                        }
                    } else {
                        if (this.Document is not null) {
                            if (this.Document == sel?.AsWordDocumentSelection?.Document) {
                                await this.Dispatcher.Invoke(() => this.VelderixSelectionChanged());
                            }
                        }
                    }
                }
            });
        }




        /// <summary>
        /// Waits on a pool thread, for up to contentReadyWaitMs, for the page scripts to exist.
        /// Hiding the pane stops speech before the page is told; showing it only notifies the page.
        /// </summary>
        public void OnVisibilityChanged(bool b) {
            if (contentReadyEvent == null)
                return;
            Task.Factory.StartNew(() => {
                contentReadyEvent?.WaitOne(contentReadyWaitMs);
                if (b) {
                    this.Dispatcher.Invoke(async () => await VelderixVisibilityChanged(true));
                    return;
                }
                StopSpeakInternal();
                this.Dispatcher.Invoke(async () => await VelderixVisibilityChanged(false));
            });
        }
        #endregion



        #region WebView2


        /// <summary>
        /// Used only to decide whether an installed WebView2 runtime exists or the one shipped with
        /// the add-in must be used.
        /// </summary>
        private WebViewRegistryHelper _webViewRegistryHelper =>
            Velderix.App.WebViewRegistryHelper;



        /// <summary>
        /// Defaults to "en"; used in the tutorial file name, the login URLs and the settings
        /// notification.
        /// </summary>
        string uiLanguage { get; set; } = "en";
        CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Random 32-hex-digit id for this instance ("N" format); ApiLogin embeds it in the login
        /// state and the AUTH broadcast handler compares it.
        /// </summary>
        private string _authInitiator = Guid.NewGuid().ToString("N");



        /// <summary>
        /// A null browser folder lets WebView2 use the installed runtime; otherwise the runtime
        /// folder under the add-in's exe folder is used. Browsing data goes under the per-user app
        /// data folder.
        /// </summary>
        private async void InitializeBrowser() {
            string browserExecutableFolder = _webViewRegistryHelper.IsWebView2Installed() ?
                null :
                Path.Combine(Consts.AppExeFolder, Consts.WebView2InstallFolder);
            string userDataFolder = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2AddinUserDataFolder);
            var source = GetWebViewSource(AppConfig.RunAppPath);
            _webViewHost?.Dispose();
            // Navigation is allowed only to URIs ending in "index.html" with the same origin as
            // source. After each completed navigation the current language and stored token are
            // sent to the page without awaiting; once the DOM has loaded, Inject runs.
            _webViewHost = new WebViewHost(
                new WebViewHostOptions {
                    BrowserExecutableFolder = browserExecutableFolder,
                    UserDataFolder = userDataFolder,
                    Source = source,
                    OpenDevToolsWindow = AppConfig.OpenDevTools,
                    DisableDefaultContextMenus = true,
                    InjectDefaultHostScripts = false,
                    IsNavigationAllowed = uri => uri is not null && uri.EndsWith("index.html") && uri.IsSameOrigin(source),
                    OnNavigationCompletedAsync = () => {
                        _ = VelderixNotifySettingsUpdated(uiLanguage);
                        _ = RefreshToken();
                        return Task.CompletedTask;
                    },
                    OnWebMessageReceived = WebViewHost_WebMessageReceived,
                    OnDomContentLoadedAsync = async () => Inject(),
                    OnProcessFailedAsync = async args => {
                        Logger.Info("WebView Process down => restarting WebView");
                    }
                }
            );
            // A missing runtime halts and disposes this control; any other initialization failure
            // logs the runtime details and shows an error box, leaving the control without a
            // working page.
            try {
                await _webViewHost.InitializeAsync(parentContainer);
            }
            catch (WebViewHostInitializationException e) {
                if (e.InnerException != null) {
                    Logger.Error(e.InnerException);
                }
                if (e.FailureReason == WebViewHostFailureReason.RuntimeNotFound) {
                    Logger.Error<WebViewHostInitializationException>(e);
                    Halt("It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall Velderix.");
                    return;
                }
                if (e.InnerException != null) {
                    Logger.Error($"WebView2 v:{e.RuntimeVersionInfo ?? String.Empty}; {e.FrameworkDescription ?? String.Empty}");
                }
                Logger.Error("CoreWebView2 not initialized");
                MessageBox.Show("Internal Error in Microsoft WebView. Please reinstall Velderix.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            // Only for a local app path: reads the stored language into the thread culture once
            // the browser is up.
            if (!AppConfig.RunAppPath.StartsWith("http")) {
                SetUILang();
            }
        }


        /// <summary>
        /// An http-prefixed path is used as given; any other path is joined to the exe folder, so
        /// "app/index.html" becomes AppExeFolder + "/app/index.html". A blank path, or one that Uri
        /// cannot parse (logged), gives null.
        /// </summary>
        private Uri GetWebViewSource(string runAppPath) {
            if (String.IsNullOrWhiteSpace(runAppPath)) {
                return null;
            }
            try {
                if (runAppPath.StartsWith("http")) {
                    return new Uri(runAppPath);
                }
                else {
                    return new Uri(Consts.AppExeFolder + "/" + runAppPath);
                }
            }
            catch (Exception e) {
                Logger.Error(e);
                return null;
            }
        }


        /// <summary>
        /// Shows the message, then disposes this control, after which the page and listener no
        /// longer work.
        /// </summary>
        private void Halt(string message) {
            MessageBox.Show(message);
            Dispose();
        }



        async void Inject() {
            // Routes the page's window.postMessage to chrome.webview.postMessage, so every message
            // the page posts reaches WebViewHost_WebMessageReceived.
            await _webViewHost.InvokeScriptAsync("eval", new[] { "window.postMessage = function(message){ window.chrome.webview.postMessage(message);};" });
            // Win32 native alerts would block UI thread so for now replace them with custom JS version that will send a notification back to us.
            await _webViewHost.InvokeScriptAsync("eval", new[] { "window.alert = function(message) { postMessage({message:'alert',data:message}) }" });
            // Flag that lets page scripts see they run inside this host.
            await _webViewHost.InvokeScriptAsync("eval", new[] { "window.HostReady=true;" });
            await VelderixConsoleLog("injected");
            // Signalled only after all scripts have been injected, so waiters never call into the
            // page before postMessage and alert are replaced; if a step above throws, waiters
            // proceed on timeout instead.
            contentReadyEvent.Set();
            this.ContentReady?.Invoke(this, new EventArgs());
            Logger.Debug("JS Injected");
        }


        /// <summary>
        /// Sends only ex.Message to the page function named onErrorMethod and does nothing when no
        /// name is given; a failure of that call is logged, not rethrown.
        /// </summary>
        async Task OnApiException(System.Exception ex, string onErrorMethod = null) {
            try {
                if (!String.IsNullOrEmpty(onErrorMethod)) {
                    await _webViewHost.InvokeScriptAsync(onErrorMethod, ex.Message);
                }
            }
            catch (Exception e2) {
                this.Logger.Error(e2, $"OnError:{onErrorMethod}");
            }
        }
        /// <summary>
        /// Shape of every message from the page. "message" picks the handler; "success" and "error"
        /// name global JS functions to call with the result; "data" is a dynamic payload whose
        /// runtime type (string, JObject or JArray) must match the handler's parameter.
        /// </summary>
        class JSMessage {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }
            public dynamic data { get; set; }
        }



        /// <summary>
        /// Handlers are async void or return Tasks that are not awaited here, so the catch below
        /// only sees exceptions thrown before a handler's first await, such as a data payload that
        /// cannot bind to the parameter type.
        /// </summary>
        void WebViewHost_WebMessageReceived(WebViewHostMessageEventArgs e) {
            var o = JsonConvert.DeserializeObject<JSMessage>(e.Json);
            this.Logger.Trace($"ScriptNotify {o.message}");
            try {
                // Unknown messages and "close" fall through without doing anything.
                switch (o.message) {
                    case "alert": ApiAlert(o.data); break;
                    case "login":
                    case "register":
                        // Login and registration share one handler; loginType inside data decides
                        // which URL template is used.
                        ApiLogin(o.data, o.error); break;
                    case "getVersion": ApiGetVersion(o.success, o.error); break;
                    case "getTheme": ApiGetTheme(o.success, o.error); break;
                    case "sendMail": ApiSendMail(o.data, o.success, o.error); break;
                    case "openUrl": ApiOpenUrl(o.data, o.error); break;
                    case "getDocumentInfo": ApiGetDocumentInfo(o.data, o.success, o.error); break;
                    case "getSentence": ApiGetSentence(o.data, o.success, o.error); break;
                    case "setSentenceCache": ApiSetSentenceCache(o.data, o.success, o.error); break;
                    case "replaceRange": ApiReplaceRange(o.data, o.success, o.error); break;
                    case "highlightRange": ApiHighlightRange(o.data, o.success, o.error); break;
                    case "deselect": ApiDeselect(o.success, o.error); break;
                    case "notifyLogout": ApiNotifyLogout(o.error); break;
                    case "getApplicationInfo": ApiGetApplicationInfo(o.success, o.error); break;
                    case "speakText": ApiSpeakText(o.data, o.success, o.error); break;
                    case "speakDocument":
                    case "speakSelection":
                        // Both names share one handler, which chooses selection or whole-document
                        // reading from the current selection, not from the message name.
                        ApiSpeakDocument(o.data, o.success, o.error); break;
                    case "stopSpeak": ApiStopSpeak(o.success, o.error); break;
                    case "getInstalledVoices": ApiGetInstalledVoices(o.success, o.error); break;
                    case "openSpeechSettings": ApiOpenSpeechSettings(o.error); break;
                    case "showTutorialInWord": ApiShowTutorialInWord(o.error); break;
                    case "switchActiveAddinMode": ApiSwitchActiveAddinMode(o.data, o.success, o.error); break;
                    case "close": break;
                }
            }
            catch (Exception e2) {
                this.Logger.Error(e2, $"ScriptNotify {o.message}");
                try {
                    if (!String.IsNullOrEmpty(o.error)) {
                        // Reports the failure to the page on a pool thread without awaiting it.
                        Task.Factory.StartNew(async () => {
                            await _webViewHost.InvokeScriptAsync(o.error, e2.Message);
                        });
                    }
                }
                catch (Exception e3) {
                    return;
                }
            }
        }



        private class ApiSwitchActiveAddinModeArgs {
            public int value { get; set; }
        }


        /// <summary>
        /// Accepts only modes 1 or 2; any other value, or a missing one, returns without calling
        /// either callback.
        /// </summary>
        private async void ApiSwitchActiveAddinMode(JObject data, string onSuccess, string onError) {
            try {
                var mode = data.ToObject<ApiSwitchActiveAddinModeArgs>()?.value;
                if (mode != 1 && mode != 2)
                    return;
                try {
                    // The state goes to shared memory before the broadcast, so instances that
                    // receive SwitchActiveAddinMode can read the new mode.
                    _authServerInstance.SetData(new RibbonStateData(mode.Value));
                    officeWindow.WMSenderId = WMSenderId;
                    WMSender.SendMessage(WMSenderId, Common.Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SwitchActiveAddinMode);
                }
                catch (Exception e) {
                    await OnApiException(e, onError);
                    return;
                }
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception e) {
                // Reached only when something outside the inner try fails, such as data that
                // cannot be converted; shows a box as well as reporting the error to the page.
                MessageBox.Show("Error sending message: " + e.Message);
                await OnApiException(e, onError);
            }
        }


        private async void ApiShowTutorialInWord(string onError) {
            try {
                // With uiLanguage "de" this opens Tutorial/tutorial-de.docx under the exe folder
                // through the shell.
                var tutorialPath = Path.Combine(Consts.AppExeFolder, String.Format("Tutorial/tutorial-{0}.docx", this.uiLanguage));
                await OpenFile(tutorialPath);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private async Task ApiOpenSpeechSettings(string onError) {
            try {
                await Task.Factory.StartNew(() => {
                    // Opens the Windows speech settings page through its ms-settings URI, on a
                    // pool thread.
                    Process.Start("ms-settings:speech");
                });
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private async Task ApiNotifyLogout(string onError) {
            try {
                // This instance's own listener ignores the broadcast because of the matching
                // sender id; only other instances react to it.
                WMSender.SendMessage(WMSenderId, Common.Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifyLogout);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private async void ApiDeselect(string onSuccess, string onError) {
            try {
                // When a selection was actually collapsed, a focus message is sent so keyboard
                // focus returns to the document window.
                if (this.ClearSelection()) {
                    this.WMSetFocus();
                }
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private void WMSetFocus() {
            // SendNotifyMessage sends WM_SETFOCUS to the active document window without waiting
            // for it to be handled; nothing happens when there is no active window.
            int? hwnd = this.GetActiveWindow()?.Hwnd;
            if (hwnd.HasValue) {
                Win32.SendNotifyMessage(new IntPtr(hwnd.Value), new IntPtr((uint)WindowMessages.WM_SETFOCUS), IntPtr.Zero, IntPtr.Zero);
            }
        }


        private class ApiSelectRangeArgs {
            public string id { get; set; }
        }


        /// <summary>
        /// Selects and scrolls to the range with the given id from the last analysis. An unknown id
        /// or an edited range both report TEXT_CHANGED, so the page knows to fetch the sentence
        /// again.
        /// </summary>
        private async void ApiHighlightRange(JObject data, string onSuccess, string onError) {
            try {
                var args = data.ToObject<ApiSelectRangeArgs>();
                var range = RangesList.FirstOrDefault(x => x.Id == args.id);
                if (range == null || range.HasChanges) {
                    if (!string.IsNullOrEmpty(onError)) {
                        await _webViewHost.InvokeScriptAsync(onError, "TEXT_CHANGED");
                    }
                    return;
                }
                SetSelection(range);
                ScrollIntoView(range);
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        /// <summary>
        /// Broadcasts SkipSelection, then blocks the calling thread for 50 ms so receivers get time
        /// to handle it before the caller changes the selection. Any exception is ignored.
        /// </summary>
        private void invokeSkipSelection() {
            try {
                WMSender.SendMessage(WMSenderId, Common.Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SkipSelection);
                System.Threading.Thread.Sleep(50);
            }
            catch (Exception e) { }
        }


        private class ApiReplaceRangeArgs {
            public string text { get; set; }
            public string id { get; set; }
            public bool replaceAll { get; set; }
            public bool highlight { get; set; }
        }


        /// <summary>
        /// data is an array of replacement items, applied in order. In Office 2010 or later they
        /// are wrapped in one custom undo record, so a single Undo reverts the whole batch.
        /// Processing stops at the first failed item, which has already reported its error, and
        /// onSuccess is then not called.
        /// </summary>
        async void ApiReplaceRange(JArray data, string onSuccess, string onError) {
            try {
                if (officeAppInfo.IsOffice2010OrLater)
                    Document?.Application?.UndoRecord.StartCustomRecord("Velderix sentence replacement");
                foreach (JObject item in data) {
                    if (!await ApiReplaceRangeItem(item, onError, data.Count > 1))
                        return;
                }
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            finally {
                if (officeAppInfo.IsOffice2010OrLater)
                    Document?.Application?.UndoRecord.EndCustomRecord();
            }
        }


        /// <summary>
        /// Returns true when the item was applied. Returns false after sending TEXT_PROTECTED,
        /// TEXT_CHANGED or NOT_FOUND, or after reporting an exception. isMultipleReplacement
        /// suppresses the per-item SkipSelection broadcasts.
        /// </summary>
        private async Task<bool> ApiReplaceRangeItem(JObject data, string onError, bool isMultipleReplacement) {
            if (this.IsProtected) {
                if (!string.IsNullOrEmpty(onError))
                    await _webViewHost.InvokeScriptAsync(onError, "TEXT_PROTECTED");
                return false;
            }

            // With an end it replaces [rngStart, rngEnd). Without one it inserts: the range is set
            // to the character before rngStart (or left empty at 0), and text goes in after it.
            // Inside the first hyperlink the display text is edited instead. Example: link start
            // 100, rngStart 105, hiddenOffset 0, end 108 removes three characters at display
            // offset 5 and inserts newText there.
            Action<NetOffice.WordApi.Range, int, int?, string, int> Replace = (r, rngStart, rngEnd, newText, hiddenOffset) => {
                if (!rngEnd.HasValue) {
                    r.SetRange((rngStart == 0 ? 0 : rngStart - 1), rngStart);
                }
                else {
                    r.SetRange(rngStart, rngEnd.Value);
                }

                using (var links = r.Hyperlinks)
                using (var link = links.Count > 0 ? links[1] : null) {
                    bool isReplaceInHyperlink = link == null ? false : r.InRange(link.Range);

                    if (!isReplaceInHyperlink) {
                        if (!rngEnd.HasValue) {
                            r.InsertAfter(newText);
                        }
                        else {
                            r.Text = newText;
                        }
                        return;
                    }

                    int length = rngEnd.GetValueOrDefault() - rngStart;
                    int offset = rngStart - link.Range.Start - hiddenOffset;
                    var builder = new StringBuilder(link.TextToDisplay);
                    if (length > 0) {
                        builder.Remove(offset, length);
                    }
                    builder.Insert(offset, newText);
                    link.TextToDisplay = builder.ToString();
                }
            };

            Func<NetOffice.WordApi.Range, string, bool> FixByRangeTextFind = (r, text) => {
                return this.FixRangeByTextFind(r, text);
            };

            // Tries each space-separated word in order with a case-sensitive find and stops at the
            // first hit, leaving r narrowed to that word. Example: "New York" searches "New" first
            // and only then "York"; if neither is found it returns false.
            Func<NetOffice.WordApi.Range, string, bool> FixByRangesFind = (r, text) => {
                var str = text.Split(' ');
                for (int wordIndex = 0; wordIndex < str.Length; wordIndex++) {
                    using (var find = r.Find) {
                        find.ClearFormatting();
                        find.MatchCase = true;
                        find.Text = str[wordIndex];
                        bool b = find.Execute();
                        if (b == true) {
                            return b;
                        }
                    }
                }
                return false;
            };


            try {
                var p = data.ToObject<ApiReplaceRangeArgs>();
                string text = p.text;
                string id = p.id;
                // The id must come from the current RangesList. An edited range reports
                // TEXT_CHANGED; a missing or deleted one reports NOT_FOUND. In both cases the
                // document is left untouched.
                var range = RangesList.FirstOrDefault(x => x.Id == id);
                if (range != null && range.HasChanges) {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, "TEXT_CHANGED");
                    return false;
                }
                if (range == null || range.Deleted) {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, "NOT_FOUND");
                    return false;
                }
                string originalText = range?.Text;
                this.onSelectionChangedEventEnabled.OnNext(false); // prevent selection changing event spamming
                if (IsPowerPoint) {
                    // The text returned by RestoreTextFormatting is written without one trailing
                    // carriage return.
                    string newText = range.RestoreTextFormatting(text);
                    if (newText.EndsWith("\r")) {
                        newText = newText.Substring(0, newText.Length - 1);
                    }
                    range.TextRange.Text = newText;
                }
                else {
                    if (p.replaceAll) {
                        // Whole-range replacement. The paragraph format, hyperlinks and the
                        // comments scoped inside the range are captured first, because setting
                        // Text removes them. Each one is then re-added where its old scope text is
                        // found in the new text: first the whole scope text, then any single word
                        // of it, else over the full range.
                        var range1 = range.Range.Duplicate;



                        var par = range1.ParagraphFormat.Duplicate;
                        // Narrows range1 to the exact original sentence text before anything is
                        // captured or replaced.
                        FixByRangeTextFind(range1, originalText);
                        var links = range1.Hyperlinks
                            .Select(x => new { x.TextToDisplay, ScopeText = x.Range.Text.Trim(trimChars), x.Address })
                            .ToList();
                        var comments = range1.Comments
                            .Where(x => x.Scope.InRange(range1))
                            .Select(x => new { x.Range.Text, ScopeText = x.Scope.Text.Trim(trimChars) })
                            .ToList();
                        range1.Text = text;
                        range1.ParagraphFormat = par;
                        foreach (var item in links) {
                            var r = range1.Duplicate;
                            if (FixByRangeTextFind(r, item.ScopeText) || FixByRangesFind(r, item.ScopeText)) {
                                range1.Hyperlinks.Add(r, item.Address);
                            }
                            else {
                                range1.Hyperlinks.Add(range1, item.Address);
                            }
                        }
                        foreach (var item in comments) {
                            var r = range1.Duplicate;
                            if (FixByRangeTextFind(r, item.ScopeText) || FixByRangesFind(r, item.ScopeText)) {
                                range1.Comments.Add(r, item.Text);
                            }
                            else {
                                range1.Comments.Add(range1, item.Text);
                            }
                        }
                    }
                    else {/*logic limitation: oldText can contain multiple inserts/deletes*/
                        // Character-level editing: only the differing characters are changed, so
                        // formatting on untouched characters is kept. diffOffset counts characters
                        // of the new text already passed, and txtOffset holds those characters,
                        // which are searched to find where each block falls in the document.
                        var r = range.Range.Duplicate;
                        FixByRangeTextFind(r, originalText);
                        var rstart = r.Start;
                        // The character differ returns blocks, each with a delete count in the old
                        // text and an insert start and count in the new text; PiecesNew holds the
                        // new text one character per entry.
                        var diff = new DiffPlex.Differ().CreateCharacterDiffs(originalText, text, false);
                        int diffOffset = 0;
                        string txtOffset = "";
                        foreach (var block in diff.DiffBlocks) {
                            var r1 = r.Duplicate;
                            int offset = 0;
                            string x = "";
                            // Copies the unchanged new-text characters that come before this
                            // block, advancing diffOffset to the block's InsertStartB.
                            for (; diffOffset < block.InsertStartB; diffOffset++) {
                                x = x + diff.PiecesNew[diffOffset];
                            }
                            txtOffset += x;
                            var start = rstart + diffOffset - txtOffset.Length;
                            var rstart1 = r1.Start;
                            // If the prefix found in the document ends later than rstart +
                            // diffOffset, the extra characters become offset. Example: rstart 200,
                            // diffOffset 12, match ending at 215 gives offset 3, so the edit
                            // starts at 215. A negative result is clamped to 0.
                            if (FixByRangeTextFind(r1, txtOffset)) {
                                offset = r1.End - rstart - diffOffset;
                                if (offset < 0) {
                                    offset = 0;
                                }
                            }
                            x = "";
                            int? end = null;
                            int i = 0;
                            // Takes the first min(deleted, inserted) inserted characters. The
                            // branches below then either replace the deleted span or insert at the
                            // position with a null end.
                            var count = Math.Min(block.DeleteCountA, block.InsertCountB);
                            for (i = 0; i < count; i++) {
                                x = x + diff.PiecesNew[i + block.InsertStartB];
                            }
                            var rngStart = rstart + diffOffset + offset;
                            // Example: "colour" to "color" gives one block deleting "u" at 4 with
                            // nothing inserted. The prefix "colo" moves diffOffset to 4, count is
                            // 0, and characters [rstart+4, rstart+5) are replaced with an empty
                            // string.
                            if (block.DeleteCountA > 0 && block.DeleteCountA > block.InsertCountB) {
                                Replace(r1, rngStart, rngStart + block.DeleteCountA, x, offset);
                            }
                            else if (block.DeleteCountA > 0) {
                                // Deletion with at least as many inserted characters: the rest of
                                // the inserted characters are added, and the whole deleted span is
                                // replaced by them.
                                for (; i < block.InsertCountB; i++) {
                                    x = x + diff.PiecesNew[i + block.InsertStartB];
                                }
                                Replace(r1, rngStart, rngStart + block.DeleteCountA, x, offset);
                            }
                            else {
                                // Pure insertion: every inserted character goes in at rngStart
                                // through the null-end path of Replace.
                                for (; i < block.InsertCountB; i++) {
                                    x = x + diff.PiecesNew[i + block.InsertStartB];
                                }
                                Replace(r1, rngStart, end, x, offset);
                            }
                            // After each branch i equals InsertCountB, so diffOffset moves past
                            // this block's inserted characters and txtOffset gains them.
                            diffOffset = diffOffset + i;
                            txtOffset = txtOffset + x;
                        }
                        var currText = range.Range;

                        var rawText = ComposeRawTextFromSample(range.RawText, text);
                        if (currText.Text != rawText) {
                        }
                    }
                }
                // For a single replacement the other instances are told to skip this selection
                // change; batches skip the broadcast for speed and count on the selection events
                // staying disabled.
                if (!isMultipleReplacement) {
                    this.invokeSkipSelection();
                }
                range.ApplyChanges();
                if (p.highlight) {
                    if (!isMultipleReplacement) {
                        this.invokeSkipSelection();
                    }
                    range.GetRangeTextOnly.Select();
                }
                // Re-enables selection notifications (effective after the 500 ms throttle); the
                // catch does the same, so a failed edit does not leave them off.
                this.onSelectionChangedEventEnabled.OnNext(true);
            }
            catch (Exception e) {
                this.onSelectionChangedEventEnabled.OnNext(true);
                await OnApiException(e, onError);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Narrows range to where text occurs, using a case-sensitive forward Find. Returns false
        /// and leaves range unchanged for null or empty text.
        /// </summary>
        private bool FixRangeByTextFind(NetOffice.WordApi.Range range, string text) {
            if (string.IsNullOrEmpty(text))
                return false;
            // Word's Find text is limited to 255 characters, so only shorter texts are searched in
            // one go.
            if (text.Length < 255) {
                using (var find = range.Find) {
                    find.ClearFormatting();
                    find.Text = text;
                    find.MatchCase = true;
                    find.Forward = true;
                    return find.Execute();
                }
            }
            // Longer texts are found by their first and last 255 characters: Start comes from the
            // first match and End from the second, and true is returned only when both are found.
            // Example: for 600 characters, s1 is 0–254 and s2 is 345–599. A text of exactly 255
            // uses both searches with the same string.
            string s1 = text.Substring(0, 255);
            string s2 = text.Substring(text.Length - 255);
            bool b1, b2;
            using (var r1 = range.Duplicate) {
                using (var find = r1.Find) {
                    find.ClearFormatting();
                    find.Text = s1;
                    find.MatchCase = true;
                    find.Forward = true;
                    b1 = find.Execute();
                    if (b1)
                        range.Start = r1.Start;
                }
            }
            using (var r2 = range.Duplicate) {
                using (var find = r2.Find) {
                    find.ClearFormatting();
                    find.Text = s2;
                    find.MatchCase = true;
                    find.Forward = true;
                    b2 = find.Execute();
                    if (b2)
                        range.End = r2.End;
                }
            }
            return b1 && b2;
        }


        /// <summary>
        /// Keeps sample's leading and trailing whitespace-type characters around text. Example:
        /// sample "\tHello.\r" with text "Hi." gives "\tHi.\r".
        /// </summary>
        private string ComposeRawTextFromSample(string sample, string text) {
            var chars = trimChars;
            char[] firstChars = sample.TakeWhile(x => chars.Contains(x)).ToArray();
            char[] lastChars = sample.Reverse().TakeWhile(x => chars.Contains(x)).Reverse().ToArray();
            return new string(firstChars) + text + new string(lastChars);
        }


        /// <summary>
        /// True when the range lies inside any table-of-contents range collected by the last Word
        /// analysis.
        /// </summary>
        private bool IsInSkipRange(NetOffice.WordApi.Range range) {
            return skipRanges.Any(x => range.InRange(x.Range));
        }


        private bool IsInSkipRange(int pos) {
            XRange rng;
            return IsInSkipRange(pos, out rng);
        }
        /// <summary>
        /// Bounds are inclusive on both ends; the first matching range is returned through rng, and
        /// rng is null when none matches.
        /// </summary>
        private bool IsInSkipRange(int pos, out XRange rng) {
            foreach (var item in skipRanges) {
                if (pos >= item.Start && pos <= item.End) {
                    rng = item;
                    return true;
                }
            }
            rng = null;
            return false;
        }


        static char[] trimChars = "\r\n\v\t\a\f \u00A0".ToCharArray();
        /// <summary>
        /// Adds common punctuation, so a paragraph made only of such characters counts as empty.
        /// </summary>
        static char[] trimCharsAndPunctuation = "\r\n\v\t\a\f \u00A0,.!?;;()[]+-_".ToCharArray();


        private bool IsText(string s) {
            if (string.IsNullOrEmpty(s))
                return false;
            string s1 = string.Empty;
            // After trimming there must be at least 2 characters, with two adjacent letters
            // somewhere ([^\d\W] is a word character that is not a digit). "Hi" passes; "A1", "12,
            // 34" and "a1b" fail.
            if ((s1 = s.Trim(Container.trimCharsAndPunctuation)).Length < 2 || !Regex.Match(s1, "[^\\d\\W]{2}").Success)
                return false;
            return true;
        }


        /// <summary>
        /// Lazily yields one XRange per sentence of the shape's text that passes IsText; sentences
        /// whose text throws a COMException are skipped. Tables are searched cell by cell through
        /// recursion, and the COM calls only run when a caller enumerates the result.
        /// </summary>
        IEnumerable<XRange> GetPPTextRanges(NetOffice.PowerPointApi.Shape shape) {
            if (shape.HasTextFrame == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue) {
                var textFrame = shape.TextFrame;
                if (textFrame.HasText == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue) {
                    var t = textFrame?.TextRange;
                    if (t is not null) {
                        foreach (NetOffice.PowerPointApi.TextRange item in t.Sentences()) {
                            try {
                                if (!IsText(item.Text))
                                    continue;
                            }
                            catch (System.Runtime.InteropServices.COMException e) {
                                continue;
                            }
                            yield return new XRange(item);
                        }
                    }
                }
            }
            if (shape.HasTable == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue) {
                foreach (NetOffice.PowerPointApi.Row row in shape.Table.Rows) {
                    foreach (NetOffice.PowerPointApi.Cell cell in row.Cells) {
                        var c = GetPPTextRanges(cell.Shape);
                        foreach (var item in c) {
                            yield return item;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sent by the page in ApiGetDocumentInfoArgs; a missing value binds to Document.
        /// </summary>
        public enum Modes { Document, Selection }


        /// <summary>
        /// RangesList is replaced first, so an empty or missing selection in Selection mode leaves
        /// an empty list instead of the previous one.
        /// </summary>
        private void InitDocumentAnalysis(Modes mode) {
            RangesList = new List<XRange>();
            XRange selection = null;
            if (mode == Modes.Selection) {
                selection = GetSelection();
                if (selection == null || selection.Length < 1)
                    return;
            }
            if (IsPowerPoint) {
                if (mode == Modes.Selection) {
                    var items = GetPPTextRanges(selection.Shape).ToList();
                    // Keeps a sentence whose end falls in (selStart, selEnd] or whose start falls
                    // in [selStart, selEnd), or one that contains the whole selection. Example for
                    // a selection 10–20: 0–15, 18–40 and 0–40 are kept, while 25–40 is dropped.
                    items = items.Where(x => {
                        return (x.End <= selection.Start || x.End > selection.End) && (x.Start < selection.Start || x.Start >= selection.End) ?
                                x.Start <= selection.Start && x.End >= selection.End ?
                                true :
                                false :
                            true;
                    }).ToList();
                    RangesList.AddRange(items);
                }
                else {
                    foreach (NetOffice.PowerPointApi.Slide slide in this.Presentation.Slides) {
                        foreach (NetOffice.PowerPointApi.Shape shape in slide.Shapes) {
                            var d = GetPPTextRanges(shape
                            ).ToList();
                            RangesList.AddRange(d);
                        }
                    }
                }
                return;
            }
            var doc = this.Document;
            // Word always gives a value here; in Outlook it can stop analysis before the quoted
            // reply part of a message.
            int? eof = GetEOF();
            bool stop = false;
            skipRanges.Clear();
            foreach (NetOffice.WordApi.TableOfContents item in doc.TablesOfContents) {
                skipRanges.Add(new XRange(item.Range));
            }
            // In Selection mode only the paragraphs that overlap the selection are split into
            // sentences.
            var paragraphs = mode == Modes.Selection ?
                selection.Range.Paragraphs.ToList() :
                doc.Paragraphs.ToList();
            for (int n = 0; n < paragraphs.Count && !stop; n++) {
                var p = paragraphs[n];
                var pRange = p.Range;
                // Skips paragraphs that are empty or hold only whitespace and punctuation, without
                // reading their sentences.
                if (string.IsNullOrEmpty(pRange.Text?.Trim(Container.trimCharsAndPunctuation))) {
                    continue;
                }
                var sentences = pRange.Sentences;
                int count = sentences.Count;
                List<NetOffice.WordApi.Range> rangeList = new List<NetOffice.WordApi.Range>(count);
                // Word's Sentences collection is 1-based; a sentence whose COM access throws is
                // left out without notice.
                for (int i = 1; i <= count; i++) {
                    try {
                        rangeList.Add(sentences[i]);
                    }
                    catch {
                    }
                }
                if (mode == Modes.Selection) {
                    rangeList = rangeList.Where(x => {
                        return (x.End <= selection.Start || x.End > selection.End) && (x.Start < selection.Start || x.Start >= selection.End) ?
                                x.Start <= selection.Start && x.End >= selection.End ?
                                true :
                                false :
                            true;
                    }).ToList();
                }
                // In Document mode a paragraph with exactly one sentence is stored as the whole
                // paragraph range, paragraph mark included. A paragraph running past eof ends the
                // whole analysis.
                if (rangeList.Count == 1 && mode != Modes.Selection) {
                    if (IsText(pRange.Text) && !IsInSkipRange(pRange)) {
                        if (pRange.End > eof)
                            break;
                        var item = new XRange(pRange);
                        RangesList.Add(item);
                    }
                }
                else {
                    NetOffice.WordApi.Range prevRange = null;
                    for (int i = 0; i < rangeList.Count; i++) {
                        NetOffice.WordApi.Range range = rangeList[i];
                        // Per Word's InRange, this skips a sentence that contains the sentence
                        // added just before it, so overlapping text is listed only once.
                        if (prevRange != null && prevRange.InRange(range)) {
                            continue;
                        }
                        if (!IsText(range.Text) || IsInSkipRange(range)) {
                            continue;
                        }
                        // The first sentence ending past eof sets stop, which also ends the outer
                        // paragraph loop.
                        if (range.End > eof) {
                            stop = true;
                            break;
                        }
                        var item = new XRange(range);
                        RangesList.Add(item);
                        prevRange = range;
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds RangesList on every call, so Ids from earlier calls may no longer match. Null
        /// data means Document mode. The page gets the protection flag, the sentence count, the
        /// first and last Ids, and the mode.
        /// </summary>
        private async void ApiGetDocumentInfo(JObject data, string onSuccess, string onError) {
            try {
                var p = data == null ? new ApiGetDocumentInfoArgs() : data.ToObject<ApiGetDocumentInfoArgs>();
                this.InitDocumentAnalysis(p.Mode);
                var json = JsonConvert.SerializeObject(new DocumentInfo
                {
                    Protected = IsProtected,
                    Total = RangesList.Count,
                    FirstId = RangesList.FirstOrDefault()?.Id,
                    LastId = RangesList.LastOrDefault()?.Id,
                    Mode = p.Mode
                });
                await _webViewHost.InvokeScriptAsync(onSuccess, json);
            }
            catch (System.Exception ex) {
                await OnApiException(ex, onError);
            }
        }


        /// <summary>
        /// Null when officeWindow reports no active window or no Word document is attached; callers
        /// use null-conditional access.
        /// </summary>
        NetOffice.WordApi.Window GetActiveWindow() {
            if (officeWindow.IsActiveWindowAvailable && this.Document != null)
                return this.Document.ActiveWindow;
            return null;
        }


        /// <summary>
        /// get document end (FootNotes excluded)
        /// </summary>
        /// <returns></returns>
        private int? GetEOF() {
            // PowerPoint has no end limit and returns null; Word returns the end of the main
            // content.
            if (officeAppInfo.IsPowerPoint) {
                return null;
            }

            if (officeAppInfo.IsWord) {
                return Document.Content.End;
            }

            // Outlook stops at the reply divider paragraph when one exists and text comes before
            // it; otherwise the whole body counts. Example: a reply written above a quoted message
            // analyses only the new part. Other hosts throw.
            if (officeAppInfo.IsOutlook) {
                int? index;
                using (var paragraphs = Document.Paragraphs) {
                    index = DocumentHelper.FindReplyEmailDivisionLine(paragraphs, officeWindow.DocumentEndSearchType);
                }
                if (!index.HasValue) {
                    return Document.Content.End;
                }
                var range = Document.Range(0, index);
                if (range.Text?.Trim(Container.trimCharsAndPunctuation).Length == 0) {
                    // nothing before the line
                    return Document.Content.End;
                }
                return index.Value;
            }

            throw new Exception("not supported");
        }


        /// <summary>
        /// In PowerPoint this returns the active window's text selection, or null when nothing is
        /// selected or reading TextRange throws. In Word it uses the active window's selection,
        /// falls back to the document's first window (1-based), and otherwise returns null.
        /// </summary>
        XRange GetSelection() {
            if (IsPowerPoint && Presentation != null) {
                var sel = Presentation.Application.ActiveWindow.Selection;
                if (sel.Type != NetOffice.PowerPointApi.Enums.PpSelectionType.ppSelectionNone) {
                    try {
                        return new XRange(sel.TextRange);
                    }
                    catch (NetOffice.Exceptions.PropertyGetCOMException e) {
                    }
                }
            }
            else {
                if (this.Document != null) {
                    if (officeWindow.IsActiveWindowAvailable)
                        return new XRange(this.Document.ActiveWindow.Selection.Range);
                    try {
                        if (Document.Windows.Count > 0) {
                            return new XRange(Document.Windows[1].Selection.Range);
                        }
                    }
                    catch (NetOffice.Exceptions.PropertyGetCOMException ex) {
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Scrolls only in Word; PowerPoint ranges are selected but not scrolled.
        /// </summary>
        void ScrollIntoView(XRange range) {
            if (range.IsWord) {
                GetActiveWindow()?.ScrollIntoView(range.Range);
            }
        }
        /// <summary>
        /// Broadcasts a skip, then turns selection notifications off around the Select call, so the
        /// pane's own selection change is not sent back to the page as velderixSelectionChanged.
        /// </summary>
        void SetSelection(XRange range) {
            this.invokeSkipSelection();
            onSelectionChangedEventEnabled.OnNext(false);
            range.GetRangeTextOnly.Select();
            onSelectionChangedEventEnabled.OnNext(true);
        }
        /// <summary>
        /// Returns true only when a non-empty selection existed. Word calls Move on the selection
        /// range; PowerPoint selects the slide instead. Notifications are turned off for the
        /// duration and turned back on along both paths.
        /// </summary>
        bool ClearSelection() {
            onSelectionChangedEventEnabled.OnNext(false);
            var sel = GetSelection();
            if (sel != null && sel.Length > 0) {
                if (sel.IsWord) {
                    sel.Range.Move();
                }
                else {
                    sel.Slide?.Select();
                }
                onSelectionChangedEventEnabled.OnNext(true);
                return true;
            }
            onSelectionChangedEventEnabled.OnNext(true);
            return false;
        }


        /// <summary>
        /// PowerPoint without fromCursor returns null. With fromCursor it selects the whole shape
        /// holding the selection, when asked to expand, and returns the new selection. Word returns
        /// the range from the cursor, or from 0, up to eof or limit, whichever is smaller.
        /// </summary>
        XRange GetDocumentText(bool fromCursor = false, int limit = int.MaxValue, bool expandLeftWholeWord = true) {
            if (IsPowerPoint) {
                if (fromCursor) {
                    var sel = this.GetSelection();
                    if (sel != null && expandLeftWholeWord) {
                        var shape = sel.Shape;
                        if (shape != null) {
                            invokeSkipSelection();
                            shape.Select();
                            return this.GetSelection();
                        }
                    }
                    return sel;
                }
                return null;
            }
            int? eof = this.GetEOF();
            if (limit < eof)
                eof = limit;
            int start = 0;
            if (fromCursor) {
                var sel = GetSelection();
                if (sel != null && expandLeftWholeWord) {
                    // Expands the selection's Range to word boundaries before its Start is read,
                    // so reading begins at the start of a word.
                    sel.Range.Expand(NetOffice.WordApi.Enums.WdUnits.wdWord);
                }
                start = sel?.Start ?? 0;
            }
            var range = Document.Range(start, eof);
            // When everything after the cursor is whitespace or punctuation, reading starts from
            // the beginning instead; with the cursor at the very end, the whole document is read.
            if (fromCursor && start > 0 && range.Text.Trim(Container.trimCharsAndPunctuation).Length == 0) {
                range.Start = 0;
            }
            return new XRange(range);
        }


        class ApiSetCacheArgs {
            public string Text { get; set; }
            public string Data { get; set; }
        }


        private async void ApiSetSentenceCache(JObject data, string onSuccess, string onError) {
            var p = data.ToObject<ApiSetCacheArgs>();
            try {
                // AddOrUpdate overwrites the value for text already stored; a null Text throws and
                // is reported through onError.
                _cache.AddOrUpdate(p.Text, p.Data, (s1, s2) => p.Data);
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (System.Exception ex) {
                await OnApiException(ex, onError);
            }
        }


        class ApiGetSentenceArgs {
            public string id { get; set; }
        }


        /// <summary>
        /// A failure while reading the protection state is reported as WINDOW_DEACTIVATED, and a
        /// protected document as TEXT_PROTECTED. In both cases no analysis runs.
        /// </summary>
        private async void ApiGetSentence(JObject data, string onSuccess, string onError) {
            bool isProtected = false;
            try {
                isProtected = IsProtected;
            }
            catch {
                if (!string.IsNullOrEmpty(onError))
                    await _webViewHost.InvokeScriptAsync(onError, "WINDOW_DEACTIVATED");
                return;
            }
            if (isProtected) {
                if (!string.IsNullOrEmpty(onError))
                    await _webViewHost.InvokeScriptAsync(onError, "TEXT_PROTECTED");
                return;
            }
            try {
                if (RangesList == null) {
                    // Analyses the whole document lazily when nothing has been analysed yet.
                    InitDocumentAnalysis(Modes.Document);
                }
                var p = data?.ToObject<ApiGetSentenceArgs>();
                var id = p?.id;
                var sel = this.GetSelection();
                // Without an id, the sentence inside the selection is preferred; otherwise the
                // nearest one. Example: cursor at 50 with ranges 0–40 and 45–80 gives distances
                // 10/50 and 30/5, so the second range wins. PowerPoint only compares ranges in the
                // selected shape.
                if (id == null && sel != null) {
                    id = RangesList.FirstOrDefault(x => x.InSelection(sel))?.Id;
                    if (id == null) {
                        var pos = sel.Start;
                        var items = (IsPowerPoint ? RangesList.Where(x => x.Shape == sel.Shape) : RangesList)
                            .SelectMany(x => new[] {
                                new { id = x.Id, delta = Math.Abs(pos-x.End) },
                                new { id = x.Id, delta = Math.Abs(pos-x.Start) }
                            })
                            .OrderBy(z => z.delta);
                        id = items.Select(x => x.id).FirstOrDefault();
                    }
                }
                // With no id and no selection, the first sentence is used.
                var range = id == null ? RangesList.FirstOrDefault() : RangesList.FirstOrDefault(x => x.Id == id);
                if (range == null) {
                    await _webViewHost.InvokeScriptAsync(onError, "NOT_FOUND");
                    return;
                }
                int rangeIndex = RangesList.IndexOf(range);
                var nextRange = rangeIndex + 1 < RangesList.Count ? RangesList[rangeIndex + 1] : null;
                var prevRange = rangeIndex > 0 ? RangesList[rangeIndex - 1] : null;
                string suggestion;
                // The stored suggestion is looked up by the sentence's exact text; when there is
                // none, suggestion is serialized as null.
                _cache.TryGetValue(range.Text ?? "", out suggestion);
                var response = new
                {
                    id = range.Id,
                    text = range.Text,
                    cacheNextId = nextRange?.Id,
                    cachePrevId = prevRange?.Id,
                    suggestion,
                };
                // A range whose text cannot be read reports INVALID_RANGE instead of sending an
                // empty sentence.
                if (response.text != null) {
                    var json = JsonConvert.SerializeObject(response);
                    await _webViewHost.InvokeScriptAsync(onSuccess, json);
                }
                else {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, "INVALID_RANGE");
                }

            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        class DocumentInfo {
            public bool Protected;
            public int Total;
            public string FirstId { get; set; }
            public string LastId { get; set; }
            public Modes Mode { get; set; }
        }


        internal class ApiGetDocumentInfoArgs {
            public Modes Mode { get; set; }
        }


        /// <summary>
        /// Outlook is tested before Word, and an unknown host sends an empty name.
        /// </summary>
        private async void ApiGetApplicationInfo(string onSuccess, string onError) {
            try {
                var s = JsonConvert.SerializeObject(new
                {
                    AppName = officeAppInfo.IsOutlook ? "Outlook" :
                    officeAppInfo.IsWord ? "Word" :
                    officeAppInfo.IsPowerPoint ? "PowerPoint" : ""

                });
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, s);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private class ApiSetStorageArgs {
            public string name;
            public string value;
        }


        class ApiSendmailArgs {
            public string address;
            public string subject;
            public string message;
        }


        async void ApiSendMail(JObject data, string onSuccess, string onError) {
            try {
                var args = data.ToObject<ApiSendmailArgs>();
                await Task.Factory.StartNew(() => {
                    // Each part is percent-escaped and "%40" is put back to "@" in the address; a
                    // subject "Hi there" becomes "Hi%20there". The mail client is opened through
                    // the shell on a pool thread.
                    Process.Start($"mailto:{Uri.EscapeDataString(args.address ?? "").Replace("%40", "@")}?subject={Uri.EscapeDataString(args.subject ?? "")}&body={Uri.EscapeDataString(args.message ?? "")}")?.Dispose();
                });
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess);
            }
            catch (Exception ex) {
                await OnApiException(ex, onError);
            }
        }


        /// <summary>
        /// Version of the executing assembly in four-part form; ApiLogin adds it to login URLs.
        /// </summary>
        string GetVersion() {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }


        async void ApiGetVersion(string onSuccess, string onError) {
            try {
                var version = GetVersion();
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, version ?? "");
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        private class ApiSettingsUpdatedArgs {
            public string uiLanguage;
            public string hotkey;
            public string appId;
            public string quantityRephraser;
        }


        public void SetUILang() {
            var uiLang = "";
            try {
                // Blocks until the stored language has been read; a blank value means "en", and
                // any failure leaves the culture unchanged.
                uiLang = LocalStorage.GetFreshAsync<string>("UILanguage").Result;
                if (string.IsNullOrWhiteSpace(uiLang))
                    uiLang = "en";
                SetUILang(uiLang);
            }
            catch (Exception e) {
                //no op
            }
        }
        /// <summary>
        /// The CultureInfo constructor throws for unknown names before uiLanguage is assigned, so a
        /// bad name leaves both the field and the thread culture unchanged. Only the current
        /// thread's culture is set.
        /// </summary>
        public void SetUILang(string lang) {
            try {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(lang);
                this.uiLanguage = lang;
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch {
                //no op
            }
        }


        class ApiRegisterArgs {
            public int eventLocation;
        }


        class ApiLoginArgs {
            public int eventLocation;
            public LoginTypeEnum loginType;
        }
        /// <summary>
        /// Numbering starts at 1, so a missing loginType (0) matches no URL template.
        /// </summary>
        enum LoginTypeEnum {
            Login = 1,
            Facebook,
            Google,
            Register,
            Apple,
        }


        async System.Threading.Tasks.Task ApiLogin(JObject data, string onError) {
            try {
                var p = data?.ToObject<ApiLoginArgs>();
                var loginType = p.loginType;
                string url = "";
                var version = GetVersion();
                // The state carries this instance's initiator id and the event location,
                // base64url-encoded and then escaped with an "&state=" prefix. The AUTH broadcast
                // later returns the initiator so the right window can come to the front.
                var velderixStateInitData = $"initiator={_authInitiator}&loc={p.eventLocation}".ToBase64UrlString();
                var velderixStateUrlEncoded = Uri.EscapeDataString(@"&state=" + velderixStateInitData);
                switch (loginType) {
                    case LoginTypeEnum.Login:
                        url = String.Format(Consts.AuthVelderixLoginUrlTemplate, this.uiLanguage, p.eventLocation, version, velderixStateUrlEncoded);
                        break;
                    case LoginTypeEnum.Register:
                        url = String.Format(Consts.AuthVelderixRegisterUrlTemplate, this.uiLanguage, p.eventLocation, version, velderixStateUrlEncoded);
                        break;
                    case LoginTypeEnum.Facebook:
                        url = String.Format(Consts.AuthFaceBookUrlTemplate, this.uiLanguage, p.eventLocation, version, velderixStateUrlEncoded);
                        break;
                    case LoginTypeEnum.Google:
                        url = String.Format(Consts.AuthGoogleUrlTemplate, this.uiLanguage, p.eventLocation, version, velderixStateUrlEncoded);
                        break;
                    case LoginTypeEnum.Apple:
                        url = String.Format(Consts.AuthAppleUrlTemplate, this.uiLanguage, p.eventLocation, version, velderixStateUrlEncoded);
                        break;
                }
                await OpenWebUrl(url);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        async Task ApiOpenUrl(string url, string onError) {
            try {
                // Only absolute http or https URLs are opened; anything else is logged and dropped
                // without calling onError.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                    Logger.Error("Cannot open Url: unsupported address");
                    return;
                }
                await this.OpenWebUrl(url);
            }
            catch (System.Exception ex) {
                await OnApiException(ex, onError);
            }
        }


        /// <summary>
        /// Shows a modal box on the calling thread; a null text shows an empty box.
        /// </summary>
        private async Task ApiAlert(string text) {
            MessageBox.Show(text ?? "");
        }


        /// <summary>
        /// Only enabled English-language voices are offered, so naming any other voice gives
        /// INVALID_VOICE_NAME.
        /// </summary>
        IEnumerable<InstalledVoice> GetVoices() =>
            _synth.GetInstalledVoices().Where(x => x.Enabled && x.VoiceInfo.Culture.TwoLetterISOLanguageName.ToLower() == "en");


        /// <summary>
        /// id reads text sent by the page; selection reads the selected text; allFromCursor reads
        /// from the cursor to the end.
        /// </summary>
        private enum SpeakTextModes { id, selection, allFromCursor }


        /// <summary>
        /// On completion, selection mode selects the read range again, because progress moved the
        /// selection word by word, and allFromCursor clears the selection. Then the page is told
        /// through a completion function that depends on the mode.
        /// </summary>
        private void InitSpeech() {
            _synth = new SpeechSynthesizer();
            _synth.SpeakCompleted += async (s, e) => {
                if (_SpeakTextMode == SpeakTextModes.selection) {
                    _SpeakTextRange?.Range?.Select();
                }
                else if (_SpeakTextMode == SpeakTextModes.allFromCursor) {
                    this.ClearSelection();
                }
                try {
                    switch (_SpeakTextMode) {
                        case SpeakTextModes.selection: await _webViewHost.InvokeScriptAsync("velderixOnSpeakSelectionCompleted"); break;
                        case SpeakTextModes.allFromCursor: await _webViewHost.InvokeScriptAsync("velderixOnSpeakDocumentCompleted"); break;
                        default: await _webViewHost.InvokeScriptAsync("velderixOnSpeakCompleted"); break;
                    }
                }
                catch {
                    //no op
                }
            };
            _synth.SpeakProgress += async (s, e) => {
                if (_SpeakTextMode == SpeakTextModes.allFromCursor || _SpeakTextMode == SpeakTextModes.selection) {
                    int partSize = 140;
                    // Fires when the spoken word spans character 140 of the text; a word at 136
                    // with 6 characters qualifies because 136 ≤ 140 and 142 ≥ 140.
                    if (e.CharacterPosition <= partSize && e.CharacterPosition + e.CharacterCount >= partSize) {
                        try {
                            await _webViewHost.InvokeScriptAsync("velderixOnSpeakLimit");
                        }
                        catch {
                            //no op
                        }
                    }
                }
                // Text sent by the page only gets word positions back; no document selection is
                // moved.
                if (_SpeakTextMode == SpeakTextModes.id) {
                    try {
                        string s2 = JsonConvert.SerializeObject(new
                        {
                            text = e.Text,
                            pos = e.CharacterPosition,
                            count = e.CharacterCount
                        });
                        await _webViewHost.InvokeScriptAsync("velderixOnSpeakWord", s2);
                    }
                    catch {
                        //no op
                    }
                    return;
                }
                // For document reading, the spoken word is selected in the document, with
                // notifications turned off around the selection change.
                Func<NetOffice.WordApi.Range, string> GetRangeText = (r) => (r.Text ?? "").Trim(trimChars);
                try {
                    if (_SpeakTextRange != null) {
                        onSelectionChangedEventEnabled.OnNext(false);
                        if (this.IsPowerPoint && this.Presentation != null) {
                            // Picks the first word whose start, relative to the read range, is at
                            // or after the spoken position. Example: range start 10 and words
                            // starting at 10, 16 and 22 give 0, 6 and 12, so position 5 picks
                            // index 1. The word is selected only when its index changed.
                            int offset = _SpeakTextRange.Start;
                            var word = _SpeakTextRange.TextRange
                                .Words()
                                .Select(x => {
                                    var r = x as NetOffice.PowerPointApi.TextRange;
                                    return new {
                                        range = r,
                                        text = (r.Text ?? "").Trim(trimChars)
                                    };
                                })
                                .ToList()
                                .Select((x, i) => new {
                                    x.range,
                                    index = i,
                                    isMatch = x.text == e.Text,
                                    start = x.range.Start,
                                })
                                .ToList()
                                .FirstOrDefault(x => x.start - offset >= e.CharacterPosition);
                            if (word != null) {
                                if (_SpeakTextLastIndex != word.index) {
                                    word.range.Select();
                                    _SpeakTextLastIndex = word.index;
                                }
                            }
                        }
                        else if (this.Document != null) {
                            // First maps the spoken position straight onto document offsets; this
                            // works when the document text matches the spoken text character for
                            // character.
                            int start = _SpeakTextRange.Start + e.CharacterPosition;
                            int end = start + e.CharacterCount;
                            var range = Document.Range(start, end);
                            // When those offsets hold different text, the search widens to the
                            // sentence, starts no earlier than the end of the last selected word,
                            // and finds the word forward; if that fails, it searches again from
                            // the last word's start.
                            if (GetRangeText(range) != e.Text) {
                                range.Expand(NetOffice.WordApi.Enums.WdUnits.wdSentence);
                                if (_SpeakTextRangeLast != null) {
                                    if (range.Start < _SpeakTextRangeLast.End) {
                                        range.Start = _SpeakTextRangeLast.End;
                                    }
                                }
                                using (var find = range.Find) {
                                    find.ClearFormatting();
                                    find.Text = e.Text;
                                    find.Forward = true;
                                    if (!find.Execute() && _SpeakTextRangeLast != null) {
                                        range.Start = _SpeakTextRangeLast.Start;
                                        find.Execute();
                                    }
                                }
                            }
                            range.Select();
                            _SpeakTextRangeLast = range;
                        }
                        onSelectionChangedEventEnabled.OnNext(true);
                    }
                }
                catch {
                    //no op
                }
            };
        }
        /// <summary>
        /// Stores the range so progress events can map spoken positions back to the document.
        /// </summary>
        bool SpeakTextInternal(SpeakTextModes mode, XRange range, string voiceName, int? rate, out string error) {
            this._SpeakTextRange = range;
            return this.SpeakTextInternal(mode, range.Text, voiceName, rate, out error);
        }
        /// <summary>
        /// Clears the word tracking from any previous reading and stores the mode. Returns false
        /// with INVALID_VOICE_NAME, SPEECH_NOT_AVAILABLE or NO_TEXT; the voice is checked before
        /// the text.
        /// </summary>
        bool SpeakTextInternal(SpeakTextModes mode, string text, string voiceName, int? rate, out string error) {
            error = null;
            _SpeakTextLastIndex = null;
            _SpeakTextRangeLast = null;
            _SpeakTextMode = mode;
            if (rate.HasValue) {
                // Maps the page's rate to SpeechSynthesizer.Rate: 1 gives -4, 3 gives 0, 8 gives
                // 10. Rates outside -2..8 fall outside -10..10, which the synthesizer rejects with
                // an exception that the caller reports.
                _synth.Rate = (rate.Value - 3) * 2;
            }
            else {
                // No rate given means slightly slower than the synthesizer's default of 0.
                _synth.Rate = -1;
            }
            if (!String.IsNullOrEmpty(voiceName)) {
                if (this.GetVoices().Any(x => x.VoiceInfo.Name == voiceName)) {
                    _synth.SelectVoice(voiceName);
                }
                else {
                    error = "INVALID_VOICE_NAME";
                    return false;
                }

            }
            else {
                var voice = this.GetVoices().FirstOrDefault();
                if (voice != null) {
                    _synth.SelectVoice(voice.VoiceInfo.Name);
                }
                else {
                    error = "SPEECH_NOT_AVAILABLE";
                    return false;
                }
            }

            if (String.IsNullOrEmpty(text?.Trim())) {
                error = "NO_TEXT";
                return false;
            }
            _synth.SpeakAsync(text);
            return true;
        }
        class ApiSpeakTextArgs : ApiSpeakArgs {
            public string Text { get; set; }
        }
        class ApiSpeakArgs {
            public string VoiceName { get; set; }
            public int? Rate { get; set; }
        }
        /// <summary>
        /// Reads text supplied by the page in id mode; progress events then send word data back
        /// instead of moving a selection.
        /// </summary>
        async void ApiSpeakText(JObject data, string onSuccess, string onError) {
            try {
                var p = data.ToObject<ApiSpeakTextArgs>();
                var text = p?.Text;
                if (!this.SpeakTextInternal(SpeakTextModes.id, text, p?.VoiceName, p?.Rate, out var error)) {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, error);
                    return;
                }
                if (!string.IsNullOrEmpty(onSuccess)) {
                    await _webViewHost.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }
        async void ApiSpeakDocument(JObject data, string onSuccess, string onError) {
            try {
                var p = data.ToObject<ApiSpeakArgs>();
                var sel = this.GetSelection();
                // A non-empty selection is read on its own; otherwise reading runs from the cursor
                // to the end of the document.
                var mode = (sel != null && sel.Length > 0) ? SpeakTextModes.selection : SpeakTextModes.allFromCursor;
                var range = mode == SpeakTextModes.allFromCursor ?
                    this.GetDocumentText(true, int.MaxValue, true) : sel;
                if (!this.SpeakTextInternal(mode, range, p?.VoiceName, p?.Rate, out var error)) {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, error);
                    return;

                }

                if (!string.IsNullOrEmpty(onSuccess)) {
                    await _webViewHost.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }
        /// <summary>
        /// Cancels current and queued speech, then disposes and clears the range, so progress
        /// events stop moving the selection.
        /// </summary>
        private void StopSpeakInternal() {
            _synth.SpeakAsyncCancelAll();
            this._SpeakTextRange?.Dispose();
            this._SpeakTextRange = null;
        }
        async void ApiStopSpeak(string onSuccess, string onError) {
            try {
                this.StopSpeakInternal();
                if (!string.IsNullOrEmpty(onSuccess)) {
                    await _webViewHost.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        /// <summary>
        /// Sends the voices that SpeakTextInternal accepts, as name, gender and culture such as
        /// "en-US".
        /// </summary>
        async void ApiGetInstalledVoices(string onSuccess, string onError) {
            try {
                string s = JsonConvert.SerializeObject(GetVoices()
                    .Select(x => new
                    {
                        name = x.VoiceInfo.Name,
                        gender = x.VoiceInfo.Gender.ToString(),
                        culture = x.VoiceInfo.Culture.Name
                    }).ToArray());
                await _webViewHost.InvokeScriptAsync(onSuccess, s);
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }


        /// <summary>
        /// Reads the Windows theme from the registry and sends "dark" or "light".
        /// </summary>
        private async void ApiGetTheme(string onSuccess, string onError) {
            try {
                bool isDarkTheme = RegistryHelper.isDarkTheme();
                if (!string.IsNullOrEmpty(onSuccess)) {
                    await _webViewHost.InvokeScriptAsync(onSuccess, isDarkTheme ? "dark" : "light");
                }
            }
            catch (Exception e) {
                await OnApiException(e, onError);
            }
        }
        #endregion

        /// <summary>
        /// Maps ribbon commands to the argument velderixStart expects: Show is 1, Settings 2,
        /// Correct 4 with a selection or 3 without, and any other command 0. A missing AppId gets a
        /// new GUID for this call only.
        /// </summary>
        public void Command(Addin.AddInRibbonCommands command) {
            int argument = 0;
            switch (command) {
                case Addin.AddInRibbonCommands.Show:
                    argument = 1;
                    break;
                case Addin.AddInRibbonCommands.Settings:
                    argument = 2;
                    break;
                case Addin.AddInRibbonCommands.Correct:
                    bool hasSelection = GetSelection()?.Length > 0;
                    argument = hasSelection ? 4 : 3;
                    break;
            }
            var appId = LocalStorage.GetAsync<string>("AppId").Result;
            if (String.IsNullOrWhiteSpace(appId))
                appId = System.Guid.NewGuid().ToString();
            // Waits on a pool thread for the page scripts before invoking velderixStart on the UI
            // thread; errors are logged.
            Task.Factory.StartNew(async () => {
                contentReadyEvent?.WaitOne(contentReadyWaitMs);
                try {
                    await this.Dispatcher.Invoke(async () => await _webViewHost.InvokeScriptAsync("velderixStart", argument.ToString(), appId));
                }
                catch (Exception e) {
                    Logger.Error(e);
                }
            });
        }


        /// <summary>
        /// Only logs; errors in the notification wrappers below never reach the page.
        /// </summary>
        async Task OnVelderixException(Exception ex) {
            Logger.Error(ex);
        }


        async Task VelderixSelectionChanged() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixSelectionChanged");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixStartCheck() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixStartCheck");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixStopCheck() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixStopCheck");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        /// <summary>
        /// Skips the call until WebView2 has finished initializing, as visibility can change before
        /// that.
        /// </summary>
        async Task VelderixVisibilityChanged(bool visible) {
            if (_webViewHost?.IsInitialized != true) {
                return;
            }
            try {
                await _webViewHost.InvokeScriptAsync("velderixVisibilityChanged", visible.ToString());
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixActivate(bool byHotKey) {
            try {
                await _webViewHost.InvokeScriptAsync("velderixActivate", byHotKey ? "true" : "false");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixNotifyLogout() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixNotifyLogout");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixNotifySettingsUpdated(string uiLang = "") {
            try {
                await _webViewHost.InvokeScriptAsync("velderixNotifySettingsUpdated", uiLang);
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        /// <summary>
        /// isSignUp is sent as "True" or "False", since bool.ToString capitalizes.
        /// </summary>
        async Task VelderixAuth(string token, bool isSignUp) {
            try {
                await _webViewHost.InvokeScriptAsync("velderixAuth", token, isSignUp.ToString());
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        /// <summary>
        /// The message is put as it is inside a double-quoted console.log call run through eval.
        /// </summary>
        async Task VelderixConsoleLog(string message) {
            try {
                await _webViewHost.InvokeScriptAsync("eval", $"console.log(\"{message}\")");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixSettings() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixSettings");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        async Task VelderixParameters() {
            try {
                await _webViewHost.InvokeScriptAsync("velderixParameters");
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }


        /// <summary>
        /// canInsert is lowercased to "true" or "false", unlike the flag sent by VelderixAuth.
        /// </summary>
        async Task VelderixSpellCheck(string word, bool canInsert) {
            try {
                await _webViewHost.InvokeScriptAsync("velderixSpellCheck", word, canInsert.ToString().ToLower());
            }
            catch (System.Exception ex) {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Opens the URL through the shell on a pool thread. It then polls the new process's main
        /// window up to 20 times at 100 ms, about 2 s, to bring it to the front; errors are only
        /// logged.
        /// </summary>
        async Task OpenWebUrl(String url) {
            await Task.Factory.StartNew(() => {
                var p = new Process();
                try {
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.FileName = url;
                    p.Start();
                    for (int i = 0; i < 20; i++) {
                        var hwnd = p.MainWindowHandle;
                        if (hwnd.ToInt32() > 0) {
                            WinApiStatics.SetForegroundWindow(hwnd);
                            break;
                        }
                        else {
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (System.Exception e) {
                    Logger.Error($"Cannot open Url: {e.Message}");
                }
                finally {
                    p.Dispose();
                }
            });
        }


        /// <summary>
        /// Opens the file with its associated application through the shell, on a pool thread.
        /// </summary>
        async Task OpenFile(String path) {
            await Task.Factory.StartNew(() => {
                Process.Start(path)?.Dispose();
            });
        }


        /// <summary>
        /// Blocks to read the stored token. Null does nothing, an empty string tells the page to
        /// log out, and any other value is passed to the page as a login; failures are ignored.
        /// </summary>
        private async Task RefreshToken() {
            try {
                var token = LocalStorage.GetFreshAsync<string>("Token").Result;
                if (token == null) {
                    return;
                }
                if (token == "") {
                    await VelderixNotifyLogout();
                    return;
                }
                await VelderixAuth(token, false);
            }
            catch (System.Exception ex) {
            }
        }
    }
}
#pragma warning restore CA2231
