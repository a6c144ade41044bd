using System;
using System.Drawing;
using System.Threading.Tasks;

namespace WebView2Host
{
    public sealed class WebViewHostOptions
    {
        public string BrowserExecutableFolder { get; set; }

        public string UserDataFolder { get; set; }

        public Uri Source { get; set; }

        public string AdditionalBrowserArguments { get; set; }

        public bool? AreBrowserAcceleratorKeysEnabled { get; set; }

        public bool OpenDevToolsWindow { get; set; }

        public bool? AreDevToolsEnabled { get; set; }

        /// <summary>
        /// When true, a failure of the current core triggers a full control recreation after
        /// OnProcessFailedAsync completes.
        /// </summary>
        public bool RestartOnProcessFailed { get; set; } = true;

        public bool InjectDefaultHostScripts { get; set; } = true;

        /// <summary>
        /// Has effect only when InjectDefaultHostScripts is true; the same holds for
        /// SetHostReadyFlag.
        /// </summary>
        public bool InjectAlertOverride { get; set; } = true;

        public bool SetHostReadyFlag { get; set; } = true;

        public bool DisableDefaultContextMenus { get; set; } = true;

        public bool? Focusable { get; set; }

        /// <summary>
        /// Applied through Grid.SetRow, so it only has effect when the container is a Grid.
        /// </summary>
        public int? GridRow { get; set; }

        public Color? DefaultBackgroundColor { get; set; }

        /// <summary>
        /// Optional navigation policy delegate. Returning false cancels navigation.
        /// </summary>
        public Func<string, bool> IsNavigationAllowed { get; set; }

        /// <summary>
        /// Synchronous callback fired after initialization succeeds.
        /// </summary>
        public Action OnInitialized { get; set; }

        /// <summary>
        /// Synchronous callback for web messages sent from page scripts.
        /// </summary>
        public Action<WebViewHostMessageEventArgs> OnWebMessageReceived { get; set; }

        /// <summary>
        /// Synchronous navigation policy hook that can cancel navigation before it begins.
        /// </summary>
        public Action<WebViewHostNavigationEventArgs> OnNavigationStarting { get; set; }

        /// <summary>
        /// Optional async navigation hook.
        /// </summary>
        public Func<Task> OnNavigationCompletedAsync { get; set; }

        /// <summary>
        /// Optional async DOM readiness hook.
        /// </summary>
        public Func<Task> OnDomContentLoadedAsync { get; set; }

        /// <summary>
        /// Optional callback for process failures.
        /// </summary>
        public Func<WebViewHostProcessFailedEventArgs, Task> OnProcessFailedAsync { get; set; }

        /// <summary>
        /// Optional callback for serving virtual resources through WebView2's resource interception API.
        /// Return null to allow the default browser pipeline to handle the request.
        /// </summary>
        public Func<WebViewHostResourceRequest, WebViewHostResourceResponse> ResolveWebResource { get; set; }
    }
}
