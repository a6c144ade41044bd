/*
 * Runs the application object. At startup it reads launch flags, stops on a Windows build below
 * the configured minimum and registers the app's URI protocol. ProcessCommandLineArgs handles
 * arguments from startup and from SignalExternalCommandLineArgs. From an auth link it takes a
 * refresh token, saves it, publishes it through the auth server object plus a window message, and
 * raises AuthReceived on a background thread once the main window is ready. The class also holds
 * lazily created shared services, relays UI events through static events with a null sender, and
 * releases the updater and hotkeys on exit.
 */
using Shared.Common.Helpers;
using Shared.Common.Services;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Shell;
using Velderix.Common;
using System.Text.RegularExpressions;
using Velderix.Common.Utils;
using System.Globalization;
using Velderix.Resources;
using Velderix.Common.Services;
using Velderix.Common.Helpers;
using Velderix.Helpers;
using Velderix.Services;

namespace Velderix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp, IDisposable
    {
        /// <summary>
        /// Backing fields for the lazy properties below; each is created on the first read that
        /// finds it null.
        /// </summary>
        internal static ILocalStorageService _localStorage;
        internal static WebViewRegistryHelper _webViewRegistryHelper;

        /// <summary>
        /// Created on first read from a settings.json file in Consts.UserAppDataFolder, then
        /// reused.
        /// </summary>
        public static ILocalStorageService LocalStorage
        {
            get
            {
                if (_localStorage == null)
                {
                    _localStorage = new LocalStorageService(System.IO.Path.Combine(Consts.UserAppDataFolder, "settings.json"));
                }
                return _localStorage;
            }
        }

        public static WebViewRegistryHelper WebViewRegistryHelper
        {
            get
            {
                if (_webViewRegistryHelper == null)
                {
                    _webViewRegistryHelper = new WebViewRegistryHelper();
                }
                return _webViewRegistryHelper;
            }
        }

        /// <summary>
        /// Casts the WPF Application.Current, so it works only while this App is the running
        /// application.
        /// </summary>
        public static App Current
        {
            get { return (App)Application.Current; }
        }

        public HotKeyManager HotKeyManager { get; set; }

        public HotKeyManager HotKeyManager2 { get; set; }

        /// <summary>
        /// Cancelled in OnExit and never recreated, so tokens taken from it stay cancelled once
        /// exit begins.
        /// </summary>
        public CancellationTokenSource CTS = new CancellationTokenSource();

        public bool ToRestart { get; internal set; }

        public bool RunMinimized { get; internal set; }

        public bool FirstRun { get; set; }

        public string AuthToken { get; set; }

        public string AuthEventLocation { get; set; }

        public static event EventHandler PropertiesClick;

        public event EventHandler<AuthReceivedArgs> AuthReceived;

        /// <summary>
        /// Fetches the logger from NLog on each access instead of caching it.
        /// </summary>
        private static NLog.ILogger Logger
        {
            get
            {
                return NLog.LogManager.GetCurrentClassLogger();
            }
        }


        protected override void OnExit(ExitEventArgs e)
        {
            // All steps share one try with an empty catch. If cancelling, stopping the updater or
            // unhooking throws, the exit log line and base.OnExit are skipped and nothing reports
            // the error.
            try
            {
                CTS.Cancel();
                Velderix.Services.Updater.Instance.Stop().ConfigureAwait(false);

                App.Current.HotKeyManager?.UnHook();

                
                Logger.Log(LogLevel.Debug, "== Exit ======================");
                base.OnExit(e);
            }
            catch { }
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.Log(LogLevel.Debug, "== Start ====================== " + GetVersion());
            Logger.Log(LogLevel.Debug, "== WebView version ====================== " + WebViewRegistryHelper.GetWebViewVersionString());

            // Each flag is set when it appears among the command-line arguments, compared
            // case-insensitively, or in the AppDomain activation data, compared exactly. For
            // example, "-MINIMIZED" counts on the command line but not in activation data.
            if (e.Args.Any(x => x.ToLower() == "-minimized") || (AppDomain.CurrentDomain.SetupInformation?.ActivationArguments?.ActivationData?.Any(x => x == "-minimized") == true))
            {
                RunMinimized = true;
            }

            if (e.Args.Any(x => x.ToLower() == "-firstrun") || (AppDomain.CurrentDomain.SetupInformation?.ActivationArguments?.ActivationData?.Any(x => x == "-firstrun") == true))
            {
                FirstRun = true;
            }

            // On an unsupported build CheckRequiredWindowsVersion has already called Shutdown.
            // Returning here skips the protocol registration and base.OnStartup.
            if (!CheckRequiredWindowsVersion())
                return;

            ProtocolRegistrator.RegisterUriScheme(Consts.AppProtocol, AppConfig.ProcessName);

            // Force cache evaluation for Chrome and Edge.
            var ignoreResult = RCExtensionHelper.IsRCExtensionEnabledInChrome;
            ignoreResult = RCExtensionHelper.IsRCExtensionEnabledInEdge;
            

            base.OnStartup(e);
        }

        /// <summary>
        /// Shows a message and shuts down when the OS build is below
        /// AppConfig.WindowsMinBuildNumber. A minimum of zero or less turns the check off. For
        /// example, a minimum of 200 on build 150 returns false.
        /// </summary>
        private bool CheckRequiredWindowsVersion()
        {
            if (AppConfig.WindowsMinBuildNumber > 0 && OSVersion.BuildNumber < AppConfig.WindowsMinBuildNumber)
            {
                MessageBox.Show(LocalizationStrings.Message_NotSupportedWinVersion);
                Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies lang to the current thread, to the defaults for threads created later, and to
        /// LocalizationStrings so that resource lookups follow it. An unknown culture name makes
        /// the CultureInfo constructor throw before anything changes.
        /// </summary>
        public void SetUILang(string lang)
        {
            CultureInfo ci = new CultureInfo(lang);
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;

            LocalizationStrings.Culture = ci;
        }

        /// <summary>
        /// Only the first argument that starts with the app protocol scheme is examined, and only
        /// when its host or path is "auth". For example,
        /// "&lt;protocol&gt;://auth?refreshToken=abc&amp;state=7" gives token "abc" and event
        /// location "7" with no initiator, so the window is brought to front. When an initiator is
        /// decoded from state, the window is not brought to front.
        /// </summary>
        public void ProcessCommandLineArgs(IList<string> args)
        {
            var cmdUrl = args.Where(x => x.StartsWith($"{Consts.AppProtocol}://")).FirstOrDefault();

            string word = "";
            string token;
            string eventLocation = "";

            if (cmdUrl != null)
            {
                try
                {
                    var uri = new Uri(cmdUrl);
                    if (uri.Host == "auth" || uri.AbsolutePath == "auth")
                    {
                        var queryParams = uri.ParseQueryString();
                        // Query keys are matched case-insensitively, and a missing key leaves the
                        // value null.
                        token = queryParams.Where(x => x.Key.ToLower() == "refreshtoken").Select(x => x.Value).FirstOrDefault();
                        string state = queryParams.Where(x => x.Key.ToLower() == "state").Select(x => x.Value).FirstOrDefault();
                        // A failure while reading state is only logged. The token is still stored
                        // and delivered, just without an initiator or location.
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(state))
                            {
                                int n;
                                // A numeric state is used as the location itself. Any other state
                                // is unescaped, decoded by FromBase64UrlString and read as a query
                                // string whose initiator and loc keys fill word and eventLocation.
                                if (int.TryParse(state, out n))
                                {
                                    eventLocation = state;
                                }
                                else
                                {

                                    state = System.Uri.UnescapeDataString(state).FromBase64UrlString();

                                    var parsed = ParseQuery(state);

                                    if (parsed.TryGetValue("initiator", out string initiator))
                                    {
                                        word = initiator;
                                    }

                                    if (parsed.TryGetValue("loc", out string location))
                                    {
                                        eventLocation = location;
                                    }
                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }

                        AuthToken = token;

                        AuthEventLocation = eventLocation;

                        // ApplyAuthToken can sleep for up to a minute while waiting for a
                        // subscriber, so it runs on its own thread and this method returns at
                        // once.
                        Thread thread = new System.Threading.Thread(() =>
                        {
                            ApplyAuthToken(new AuthReceivedArgs { RefreshToken = token, EventLocation = eventLocation });
                        });

                        thread.Start();

                        AuthToken = null;

                        App.LocalStorage.SetAsync("Token", token).ConfigureAwait(false);

                        SendLoginMessageToOfficeAddin(token, word);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            if (String.IsNullOrEmpty(word))
            {
                // Bring to Front
                BringToFront();
            }
        }

        /// <summary>
        /// Polls once a second, at most 60 times, until AuthReceived has a handler and the main
        /// window reports its scripts injected. A null MainWindow.Instance makes the
        /// null-conditional comparison false, so it does not hold the wait. After about 60 seconds
        /// the event is raised anyway, and with no handler nothing receives the token.
        /// </summary>
        private void ApplyAuthToken(AuthReceivedArgs args)
        {
            // waiting for webview2 complete scripts injection
            int tryCnt = 0;
            while ((AuthReceived == null || Velderix.MainWindow.Instance?.WebViewScriptsInjected == false) && tryCnt < 60)
            {
                Thread.Sleep(1000);
                tryCnt++;
            }

            AuthReceived?.Invoke(null, args);
        }

        /// <summary>
        /// Splits a query string into a dictionary with a regex: each name=value pair separated by
        /// &amp; is added, with an optional leading ? skipped. Values are URL-unescaped while names
        /// are kept as they are, a repeated name keeps its last value, and a pair without = is
        /// ignored. For example, "initiator=word&amp;loc=a%20b" gives initiator "word" and loc "a
        /// b".
        /// </summary>
        private Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> parsedQuery = new Dictionary<string, string>();
            Regex regex = new Regex(@"(?:[?&]|^)([^&]+)=([^&]*)");
            foreach (Match m in regex.Matches(query))
            {
                parsedQuery[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
            }
            return parsedQuery;
        }

        /// <summary>
        /// Always returns true after handling the arguments.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            ProcessCommandLineArgs(args);
            return true;
        }

        /// <summary>
        /// Does nothing without a main window. A minimized or hidden window is shown and restored
        /// first. Toggling Topmost on and off lifts it above other windows without leaving it
        /// pinned there.
        /// </summary>
        public void BringToFront()
        {
            if (Application.Current.MainWindow != null)
            {
                Window mainWin = Current.MainWindow;

                if (mainWin.WindowState == WindowState.Minimized || mainWin.Visibility != Visibility.Visible)
                {
                    mainWin.Show();
                    mainWin.WindowState = WindowState.Normal;
                }

                mainWin.Activate();

                mainWin.Topmost = true;
                mainWin.Topmost = false;
                mainWin.Focus();
            }
        }

        public void OnPropertiesClick()
        {
            PropertiesClick?.Invoke(null, new EventArgs());
        }


        public static event EventHandler<WOWArgs> WOWSearch;

        public void OnWOWSearch(string word, string lang)
        {
            WOWSearch?.Invoke(null, new WOWArgs { Word = word, Lang = lang });
        }

        #region restart

        /// <summary>
        /// Both methods run MainWindow.Exit on the UI thread through Dispatcher.Invoke, which
        /// blocks the caller until it returns. They differ only in the first argument, and nothing
        /// happens if the main window is not a MainWindow.
        /// </summary>
        public void Restart()
        {
            this.Dispatcher.Invoke(() =>
            {
                (MainWindow as MainWindow)?.Exit(true, true);
            });
        }
        public void ShutdownApp()
        {
            this.Dispatcher.Invoke(() =>
            {
                (MainWindow as MainWindow)?.Exit(false, true);
            });
        }

        #endregion

        public void Dispose()
        {
            if (HotKeyManager != null) HotKeyManager.Dispose();
        }

        /// <summary>
        /// Reports the executing assembly's version, which is written to the startup log.
        /// </summary>
        public static string GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }


        /// <summary>
        /// Holds the auth data that SendLoginMessageToOfficeAddin publishes.
        /// </summary>
        public AuthMmfServer _authServerInstance = new AuthMmfServer();

        /// <summary>
        /// Computed again on each read, from WMSender for this App.
        /// </summary>
        public long WMSenderId
        {
            get
            {
                return WMSender.GetSenderId(this);
            }
        }

        /// <summary>
        /// Sets the code and initiator before sending the AUTH notification, so the data is in
        /// place when the message goes out. ProcessCommandLineArgs passes the refresh token as the
        /// code.
        /// </summary>
        public void SendLoginMessageToOfficeAddin(string code, string authInitiator)
        {
            _authServerInstance.SetData(new AuthData(code, authInitiator));
            WMSender.SendMessage(WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.AUTH);
        }
    }
}
