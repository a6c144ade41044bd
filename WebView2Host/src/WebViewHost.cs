/*
 * Creates a WebView2 control inside a caller's panel, builds its CoreWebView2 from an environment
 * described by the options, and routes the core's events to the option callbacks. InitializeAsync
 * records the panel, and RestartAsync reuses it. Both go through CreateAndInitializeViewAsync,
 * which first tears down any previous control with DisposeView. The current View and its core are
 * shared state: each event handler compares its sender against them, so events from a replaced
 * control are ignored. Public script, navigation and display calls go through GetInitializedView,
 * which throws before initialization succeeds and after disposal. A process failure can trigger a
 * restart, and restarts are serialized by a one-slot semaphore.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace WebView2Host
{
    /// <summary>
    /// Hosts a <see cref="WebView2"/> control inside an arbitrary panel and provides common
    /// initialization, recovery and script interop utilities.
    /// </summary>
    public sealed class WebViewHost : IWebViewHost
    {
        /// <summary>
        /// The same wildcard is used both to add and to remove the resource filter, so the removal
        /// matches the registration exactly.
        /// </summary>
        private const string WebResourceFilter = "*";

        private readonly WebViewHostOptions _options;
        /// <summary>
        /// A single slot serializes restarts; Dispose disposes it only when no restart holds it.
        /// </summary>
        private readonly SemaphoreSlim _restartLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stays null until InitializeAsync runs, and RestartAsync refuses to run while it is null.
        /// </summary>
        private Panel _container;
        /// <summary>
        /// The core on which the resource filter was actually added, or null if none was added;
        /// DetachEventHandlers removes the filter only from this core.
        /// </summary>
        private CoreWebView2 _webResourceFilterCore;
        /// <summary>
        /// Set at the end of Dispose; public calls check it through ThrowIfDisposed, and a queued
        /// restart checks it again after taking the lock.
        /// </summary>
        private bool _disposed;

        public WebViewHost(WebViewHostOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Replaced on each initialization and set to null by DisposeView; handlers compare their
        /// sender against it.
        /// </summary>
        private WebView2 View { get; set; }

        private CoreWebView2 CoreWebView2 => View?.CoreWebView2;

        /// <summary>
        /// Kept so WebResourceRequested can build responses from the same environment that created
        /// the current core.
        /// </summary>
        private CoreWebView2Environment Environment { get; set; }

        /// <summary>
        /// True only between a successful initialization and the next DisposeView.
        /// </summary>
        public bool IsInitialized { get; private set; }

        public int? BrowserProcessId
        {
            get
            {
                var webView = CoreWebView2;
                // The core reports an unsigned id, and Convert.ToInt32 throws OverflowException if
                // it exceeds int.MaxValue; the result is null when no core exists.
                return webView == null ? null : (int?)Convert.ToInt32(webView.BrowserProcessId);
            }
        }

        /// <summary>
        /// Creates the WebView2 control, inserts it into the supplied panel and waits for CoreWebView2 initialization.
        /// </summary>
        public async Task InitializeAsync(Panel container)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            ThrowIfDisposed();
            // Stored before the view is created, because both this call and every later restart
            // add the control to this panel.
            _container = container;
            await CreateAndInitializeViewAsync();
        }

        /// <summary>
        /// Recreates the WebView2 control and initializes it again in the previously supplied container.
        /// </summary>
        public async Task RestartAsync()
        {
            ThrowIfDisposed();

            if (_container == null)
            {
                throw new InvalidOperationException("WebViewHost must be initialized before restart.");
            }

            // A Dispose that lands while waiting ends the restart once the lock is taken.
            await _restartLock.WaitAsync();
            try
            {
                if (_disposed)
                {
                    return;
                }

                await CreateAndInitializeViewAsync();
            }
            finally
            {
                _restartLock.Release();
            }
        }

        /// <summary>
        /// Executes JavaScript inside the current WebView2 page.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            if (script == null)
            {
                throw new ArgumentNullException(nameof(script));
            }

            // The returned string is the JSON encoding of the script's result.
            return GetInitializedView().ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Invokes a global JavaScript function and serializes its arguments as JSON.
        /// </summary>
        public Task<string> InvokeScriptAsync(string functionName, params object[] arguments)
        {
            if (string.IsNullOrWhiteSpace(functionName))
            {
                throw new ArgumentException("Function name is required.", nameof(functionName));
            }

            // A null array is treated as no arguments; for example, InvokeScriptAsync("show", "a",
            // 2) runs show("a", 2);.
            return GetInitializedView().ExecuteScriptAsync(BuildFunctionInvocation(functionName, arguments ?? new object[0]));
        }

        /// <summary>
        /// Navigates the embedded WebView2 control to a new URL.
        /// </summary>
        public void Navigate(Uri source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Setting Source starts navigation, so the NavigationStarting policy and callback
            // still apply.
            GetInitializedView().Source = source;
        }

        /// <summary>
        /// Focuses the embedded WebView2 control.
        /// </summary>
        public void Focus()
        {
            GetInitializedView().Focus();
        }

        /// <summary>
        /// Invalidates the WPF visual tree for the embedded WebView2 control.
        /// </summary>
        public void InvalidateVisual()
        {
            GetInitializedView().InvalidateVisual();
        }

        /// <summary>
        /// Shows or hides the embedded WebView2 control without changing layout constraints.
        /// </summary>
        public void SetVisibility(bool isVisible)
        {
            // Hidden, unlike Collapsed, keeps the control's space in the layout.
            GetInitializedView().Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The view is torn down before the flag is set, and DisposeView itself does not check
            // the flag.
            DisposeView();
            // The lock is disposed only while no restart holds it or waits for it; one that does
            // releases it and then finds the host disposed.
            if (_restartLock.CurrentCount == 1)
            {
                _restartLock.Dispose();
            }
            _disposed = true;
        }

        private async Task CreateAndInitializeViewAsync()
        {
            // Removes any previous control and its handlers, so the panel holds at most one
            // control from this host.
            DisposeView();

            var webView = new WebView2();
            if (_options.GridRow.HasValue)
            {
                // Grid.Row is an attached property that only a Grid parent reads; other panels
                // ignore it.
                Grid.SetRow(webView, _options.GridRow.Value);
            }

            if (_options.Focusable.HasValue)
            {
                webView.Focusable = _options.Focusable.Value;
            }

            // Assigned before initialization so the handlers and IsCurrentCore compare against the
            // new control.
            View = webView;
            _container.Children.Add(webView);
            // Forces a layout pass so the new control is measured and arranged in the panel before
            // its core is created.
            _container.UpdateLayout();

            // With RunContinuationsAsynchronously, the continuation after the await does not run
            // inline inside the event handler that completes this source.
            var initCompleted = new TaskCompletionSource<CoreWebView2InitializationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2InitializationCompletedEventArgs> initializationCompleted = null;
            initializationCompleted = (sender, args) =>
            {
                // The handler removes itself on its first call; the finally block removes it as
                // well on paths where it never fires.
                webView.CoreWebView2InitializationCompleted -= initializationCompleted;
                initCompleted.TrySetResult(args);
            };

            webView.CoreWebView2InitializationCompleted += initializationCompleted;

            // Tracks the stage in progress for the general catch. An exception from environment
            // creation is reported as EnvironmentCreationFailed, and one from that point on as
            // ControlInitializationFailed.
            var failureReason = WebViewHostFailureReason.EnvironmentCreationFailed;

            try
            {
                var environment = await CreateEnvironmentAsync();
                Environment = environment;

                failureReason = WebViewHostFailureReason.ControlInitializationFailed;
                await webView.EnsureCoreWebView2Async(environment);

                // The completion event is awaited as well, because only its arguments carry
                // IsSuccess and the initialization exception.
                var completedArgs = await initCompleted.Task;
                if (!completedArgs.IsSuccess || webView.CoreWebView2 == null)
                {
                    // This exception is caught by the first catch below, which disposes the view
                    // and rethrows it unchanged instead of wrapping it again.
                    throw BuildInitializationException(completedArgs.InitializationException, WebViewHostFailureReason.ControlInitializationFailed);
                }

                ApplyBaseConfiguration(webView);
                // Set before the callback so that OnInitialized can already use the public
                // methods.
                IsInitialized = true;
                _options.OnInitialized?.Invoke();

                if (_options.Source != null)
                {
                    webView.Source = _options.Source;
                }
            }
            catch (WebViewHostInitializationException)
            {
                DisposeView();
                throw;
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                DisposeView();
                throw BuildInitializationException(ex, WebViewHostFailureReason.RuntimeNotFound);
            }
            catch (Exception ex)
            {
                DisposeView();
                throw BuildInitializationException(ex, failureReason);
            }
            finally
            {
                webView.CoreWebView2InitializationCompleted -= initializationCompleted;
            }
        }

        private CoreWebView2EnvironmentOptions CreateEnvironmentOptions()
        {
            // A null argument string becomes empty.
            return new CoreWebView2EnvironmentOptions(additionalBrowserArguments: _options.AdditionalBrowserArguments ?? string.Empty);
        }

        private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            return await CoreWebView2Environment.CreateAsync(
                _options.BrowserExecutableFolder,
                _options.UserDataFolder,
                CreateEnvironmentOptions());
        }

        private void ApplyBaseConfiguration(WebView2 view)
        {
            var core = view.CoreWebView2;

            if (_options.DefaultBackgroundColor.HasValue)
            {
                view.DefaultBackgroundColor = _options.DefaultBackgroundColor.Value;
            }

            // Handlers are attached before the settings are applied; if attaching throws, the
            // settings are never changed.
            AttachEventHandlers(view);

            if (_options.DisableDefaultContextMenus)
            {
                core.Settings.AreDefaultContextMenusEnabled = false;
            }

            if (_options.AreBrowserAcceleratorKeysEnabled.HasValue)
            {
                core.Settings.AreBrowserAcceleratorKeysEnabled = _options.AreBrowserAcceleratorKeysEnabled.Value;
            }

            // When the DevTools window is opened, AreDevToolsEnabled is left untouched.
            if (_options.OpenDevToolsWindow)
            {
                core.OpenDevToolsWindow();
            }
            else if (_options.AreDevToolsEnabled.HasValue)
            {
                core.Settings.AreDevToolsEnabled = _options.AreDevToolsEnabled.Value;
            }
        }

        private void AttachEventHandlers(WebView2 view)
        {
            // Detaching first keeps repeated calls from subscribing the same handler twice.
            DetachEventHandlers(view);

            CoreWebView2 core = view.CoreWebView2;
            core.WebMessageReceived += CoreWebView2_WebMessageReceived;
            core.ProcessFailed += CoreWebView2_ProcessFailed;
            core.NavigationStarting += CoreWebView2_NavigationStarting;
            core.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            view.NavigationCompleted += WebView_NavigationCompleted;

            if (_options.ResolveWebResource != null)
            {
                core.WebResourceRequested += CoreWebView2_WebResourceRequested;
                try
                {
                    // The wildcard with the All context sends every request, of every resource
                    // type, to the handler.
                    core.AddWebResourceRequestedFilter(WebResourceFilter, CoreWebView2WebResourceContext.All);
                    // Recorded only after the filter was added, so removal is attempted only where
                    // it exists.
                    _webResourceFilterCore = core;
                }
                catch
                {
                    // Leaves no handler subscribed without its filter; the rethrown exception
                    // reaches the general catch as ControlInitializationFailed.
                    core.WebResourceRequested -= CoreWebView2_WebResourceRequested;
                    throw;
                }
            }
        }

        private void DetachEventHandlers(WebView2 view)
        {
            // NavigationCompleted belongs to the WPF control, so it is detached even when no core
            // was ever created.
            view.NavigationCompleted -= WebView_NavigationCompleted;

            CoreWebView2 core = view.CoreWebView2;
            if (core == null)
            {
                return;
            }

            core.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            core.ProcessFailed -= CoreWebView2_ProcessFailed;
            core.NavigationStarting -= CoreWebView2_NavigationStarting;
            core.DOMContentLoaded -= CoreWebView2_DOMContentLoaded;
            core.WebResourceRequested -= CoreWebView2_WebResourceRequested;

            // The filter is removed only from the core it was added to.
            if (ReferenceEquals(_webResourceFilterCore, core))
            {
                try
                {
                    // Removal errors are ignored, and the finally block clears the field either
                    // way, so teardown continues.
                    core.RemoveWebResourceRequestedFilter(WebResourceFilter, CoreWebView2WebResourceContext.All);
                }
                catch
                {
                }
                finally
                {
                    _webResourceFilterCore = null;
                }
            }
        }

        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // The page message is passed on as its raw JSON text.
            _options.OnWebMessageReceived?.Invoke(new WebViewHostMessageEventArgs(args.WebMessageAsJson));
        }

        private async void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            if (_options.OnProcessFailedAsync != null)
            {
                // When the process description is blank, the name of the failure reason is used
                // instead.
                string description = string.IsNullOrWhiteSpace(args.ProcessDescription)
                    ? args.Reason.ToString()
                    : args.ProcessDescription;
                await _options.OnProcessFailedAsync(new WebViewHostProcessFailedEventArgs(
                    args.ProcessFailedKind.ToString(),
                    description,
                    args.ExitCode));
            }

            // The check is repeated because the awaited callback may already have restarted or
            // disposed the host, which would replace the core this event came from.
            if (_options.RestartOnProcessFailed && IsCurrentCore(sender))
            {
                await RestartAsync();
            }
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // The result of TryCreate is ignored, so uri is null for a relative or unparsable
            // address; the policy still receives the raw string.
            Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri uri);
            var eventArgs = new WebViewHostNavigationEventArgs(uri);

            // The policy decides first; OnNavigationStarting then sees its decision and may set
            // Cancel either way.
            if (_options.IsNavigationAllowed != null && !_options.IsNavigationAllowed(args.Uri))
            {
                eventArgs.Cancel = true;
            }

            try
            {
                _options.OnNavigationStarting?.Invoke(eventArgs);
            }
            finally
            {
                // The decision is copied back even if the callback throws.
                args.Cancel = eventArgs.Cancel;
            }
        }

        private async void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // A snapshot taken so that, after the awaits, the code can tell whether a restart has
            // replaced the control.
            var view = View;

            if (_options.InjectDefaultHostScripts)
            {
                await InjectDefaultHostScriptsAsync(view);
            }

            // The callback is skipped if the control was replaced while the scripts were being
            // injected.
            if (_options.OnDomContentLoadedAsync != null && ReferenceEquals(view, View))
            {
                await _options.OnDomContentLoadedAsync();
            }
        }

        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // This event's sender is the WPF control, not the core, so it is compared with View.
            if (!ReferenceEquals(sender, View))
            {
                return;
            }

            if (_options.OnNavigationCompletedAsync != null)
            {
                await _options.OnNavigationCompletedAsync();
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // The resolver is checked again because the options object is mutable.
            if (!IsCurrentCore(sender) || _options.ResolveWebResource == null)
            {
                return;
            }

            Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri uri);
            var request = new WebViewHostResourceRequest(uri, args.Request.Method);
            WebViewHostResourceResponse response = _options.ResolveWebResource(request);
            // Returning null leaves args.Response unset, so the request proceeds normally.
            if (response == null)
            {
                return;
            }

            // The headers string is passed through exactly as the resolver supplied it.
            args.Response = Environment.CreateWebResourceResponse(
                response.Content,
                response.StatusCode,
                response.ReasonPhrase,
                response.Headers);
        }

        private bool IsCurrentCore(object sender)
        {
            // Returns false whenever no core exists, so all core events are ignored after
            // DisposeView.
            return CoreWebView2 != null && ReferenceEquals(sender, CoreWebView2);
        }

        private async Task InjectDefaultHostScriptsAsync(WebView2 view)
        {
            // BuildFunctionInvocation JSON-quotes the script text, producing
            // eval("window.postMessage = ..."); page calls to postMessage then reach
            // WebMessageReceived.
            await ExecuteFunctionAsync(view, "eval", "window.postMessage = function(message){ window.chrome.webview.postMessage(message);};");

            if (_options.InjectAlertOverride)
            {
                // The alert text is posted as {message:'alert',data:...} through the replaced
                // postMessage and arrives in OnWebMessageReceived.
                await ExecuteFunctionAsync(
                    view,
                    "eval",
                    "window.alert = function(message) { postMessage({message:'alert',data:message}) }");
            }

            if (_options.SetHostReadyFlag)
            {
                await ExecuteFunctionAsync(view, "eval", "window.HostReady=true;");
            }
        }

        private static Task<string> ExecuteFunctionAsync(WebView2 view, string functionName, params object[] arguments)
        {
            return view.ExecuteScriptAsync(BuildFunctionInvocation(functionName, arguments));
        }

        /// <summary>
        /// Each argument is serialized as JSON, and the function name is appended verbatim. For
        /// example, ("f", ["a", 1, null]) gives f("a", 1, null);, and an empty array gives f();.
        /// </summary>
        private static string BuildFunctionInvocation(string functionName, object[] arguments)
        {
            var builder = new StringBuilder(functionName);
            builder.Append('(');

            for (int i = 0; i < arguments.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(JsonConvert.SerializeObject(arguments[i]));
            }

            builder.Append(");");
            return builder.ToString();
        }

        private WebViewHostInitializationException BuildInitializationException(Exception innerException, WebViewHostFailureReason failureReason)
        {
            string runtimeVersion = string.Empty;

            try
            {
                // If the lookup fails, the version stays an empty string, so building the
                // exception does not throw.
                runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(_options.BrowserExecutableFolder);
            }
            catch
            {
            }

            return new WebViewHostInitializationException("CoreWebView2 not initialized.", failureReason, innerException)
            {
                BrowserExecutableFolder = _options.BrowserExecutableFolder,
                RuntimeVersionInfo = runtimeVersion,
                FrameworkDescription = RuntimeInformation.FrameworkDescription
            };
        }

        private WebView2 GetInitializedView()
        {
            ThrowIfDisposed();

            // Both the flag and a live core are required; the flag stays false until configuration
            // has finished.
            if (!IsInitialized || View?.CoreWebView2 == null)
            {
                throw new InvalidOperationException("WebViewHost is not initialized.");
            }

            return View;
        }

        private void DisposeView()
        {
            // State is cleared even when no control exists, so a failed initialization leaves the
            // host uninitialized.
            IsInitialized = false;
            Environment = null;

            if (View == null)
            {
                return;
            }

            WebView2 current = View;
            DetachEventHandlers(current);

            // Removal and disposal errors are ignored so that View is still cleared at the end.
            try
            {
                _container?.Children.Remove(current);
            }
            catch
            {
            }

            try
            {
                current.Dispose();
            }
            catch
            {
            }

            View = null;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WebViewHost));
            }
        }
    }
}
