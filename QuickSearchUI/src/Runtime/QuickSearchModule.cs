using System;
using System.Threading;
using System.Windows.Threading;
using QuickSearchCore;
using QuickSearchUI;
using Shared.Common.Services;

namespace QuickSearchRuntime.Services
{
    public class QuickSearchModuleOptions
    {
        /// <summary>
        /// The UI thread's dispatcher. It is required, since QuickSearchUiService calls through it
        /// without a null check.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }
        public IQuickSearchHost QuickSearchHost { get; set; }
        public IHotkeyService HotkeyService { get; set; }
        public ILanguageDetectionService LanguageDetectionService { get; set; }
        public IQuickSearchScalingService ScalingService { get; set; }
        public IQuickSearchShellService ShellService { get; set; }
        public IQuickSearchUiConfig UiConfig { get; set; }

        /// <summary>
        /// Set when the program shuts down; may be null.
        /// </summary>
        public WaitHandle ShutdownHandle { get; set; }
        public Func<bool> IsEdgeAlertVisible { get; set; }
        public Action ShowEdgeAlert { get; set; }
        public Action HideEdgeAlert { get; set; }
    }

    /// <summary>
    /// Creates the quick search's windows and the services behind them, and wires them together.
    /// </summary>
    public class QuickSearchModule
    {
        private readonly QuickSearchModuleOptions _options;
        private readonly AutomationWatcher _watcher;

        public QuickSearchModule(QuickSearchModuleOptions options)
        {
            _options = options;
            // One SelectionSource is shared by the watcher, the hotkey helper, the icon and the
            // window, so all of them work on the same selection.
            var selectionSource = new SelectionSource();
            SelectionSource = selectionSource;
            WindowPlacementService = new WindowPlacementService();
            Icon = new QuickSearchIcon();
            Window = new QuickSearchWindow();
            // The order matters: the watcher takes UiService in its constructor, and the hotkey
            // helper takes the watcher.
            UiService = new QuickSearchUiService(Icon, Window, options.Dispatcher, options.ShowEdgeAlert);
            _watcher = new AutomationWatcher(selectionSource, UiService, options);
            Helper = new QuickSearchHotkeyHelper(_watcher, selectionSource, Icon, options);

            // Icon and Window get their services only after construction, so their constructors
            // cannot use these properties.
            Icon.QuickSearchHost = options.QuickSearchHost;
            Icon.AutomationWatcher = _watcher;
            Icon.SelectionSource = selectionSource;
            Icon.WindowPlacementService = WindowPlacementService;
            Icon.QuickSearchUiService = UiService;
            Icon.LanguageDetectionService = options.LanguageDetectionService;
            Icon.ShellService = options.ShellService;
            Icon.UiConfig = options.UiConfig;
            Icon.HotkeyService = options.HotkeyService;

            Window.QuickSearchHost = options.QuickSearchHost;
            Window.SelectionSource = selectionSource;
            Window.WindowPlacementService = WindowPlacementService;
            Window.HotkeyService = options.HotkeyService;
            Window.AutomationWatcher = _watcher;
            Window.UiConfig = options.UiConfig;
            Window.ScalingService = options.ScalingService;
            Window.ShellService = options.ShellService;
        }

        public QSAvailabilityHelper QSAvailabilityHelper => _watcher.AvailabilityHelper;

        public IAutomationWatcher AutomationWatcher => _watcher;

        public IWindowPlacementService WindowPlacementService { get; }

        public IQuickSearchUiService UiService { get; }

        public ISelectionSource SelectionSource { get; }

        public QuickSearchHotkeyHelper Helper { get; }

        public QuickSearchIcon Icon { get; }

        public QuickSearchWindow Window { get; }

        /// <summary>
        /// Can run again with a new availability helper.
        /// </summary>
        public void Initialize(QSAvailabilityHelper availabilityHelper)
        {
            // Both receive the helper before the watcher starts, so the first selection event
            // already sees it.
            Window.QuickSearchAvailabilityHelper = availabilityHelper;
            _watcher.AvailabilityHelper = availabilityHelper;

            foreach (var definition in QuickSearchHotkeyDefinition.GetQuickSearchHotkeys())
            {
                // Handlers are attached, but every quick-search hotkey starts out disabled.
                _options.HotkeyService?.SetHandler(definition.Hotkey, Window.OnQSKeyPressed);
                _options.HotkeyService?.SetEnabled(definition.Hotkey, false);
            }

            // The window's UI is built before the watcher starts, because the watcher drives the
            // icon and the window.
            Window.InitializeUi();
            _watcher.Start();
        }

        public void Shutdown()
        {
            // The watcher stops first so that no selection event shows the icon or the window
            // while they close.
            _watcher.Stop();
            foreach (var definition in QuickSearchHotkeyDefinition.QSHotkeys)
            {
                // Hotkeys are only disabled here; their handlers stay attached.
                _options.HotkeyService?.SetEnabled(definition.Hotkey, false);
            }
            Icon.Close();
            Window.Close();
            // HideEdgeAlert may be null.
            _options.HideEdgeAlert?.Invoke();
        }
    }
}
