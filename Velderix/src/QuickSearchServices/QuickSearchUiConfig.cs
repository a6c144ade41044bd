/*
 * Supplies quick search with paths, colors and flags, read from AppConfig, Consts and the helper
 * classes on every access. The only thing it keeps is the WebView2 registry helper passed to the
 * constructor.
 */
using Velderix.Common;
using Velderix.Common.Helpers;
using QuickSearchCore;
using QuickSearchRuntime.Helpers;
using System.IO;

namespace Velderix.QuickSearchServices
{
    internal sealed class QuickSearchUiConfig : IQuickSearchUiConfig
    {
        private WebViewRegistryHelper _webViewRegistryHelper;

        public QuickSearchUiConfig(WebViewRegistryHelper webViewRegistryHelper)
        {
            _webViewRegistryHelper = webViewRegistryHelper;
        }

        public string PopupRunAppPath
        {
            get { return AppConfig.PopupRunAppPath; }
        }

        public string PopupBaseFolder
        {
            get { return Consts.AppExeFolder; }
        }

        /// <summary>
        /// Points to the WebView2 runtime folder under the app's exe folder only when the registry
        /// helper finds no installed WebView2. Otherwise it returns null.
        /// </summary>
        public string WebViewBrowserExecutableFolder
        {
            get
            {
                if (!_webViewRegistryHelper.IsWebView2Installed())
                {
                    return Path.Combine(Consts.AppExeFolder, Consts.WebView2InstallFolder);
                }

                return null;
            }
        }

        /// <summary>
        /// Joins the user app data folder with the WebView2 data subfolder.
        /// </summary>
        public string WebViewUserDataFolder
        {
            get { return Path.Combine(Consts.UserAppDataFolder, Consts.WebView2UserDataFolder); }
        }

        public bool OpenDevTools
        {
            get { return AppConfig.OpenDevTools; }
        }

        /// <summary>
        /// The light, dark and header colors are fixed hex strings that no configuration changes.
        /// </summary>
        public string LightBackgroundColor
        {
            get { return "#F3F5F7"; }
        }

        public string DarkBackgroundColor
        {
            get { return "#1F1F1F"; }
        }

        public string QSHeaderColor
        {
            get { return "#F7F9F9"; }
        }

        public string CorporateSettingsJson
        {
            get { return CorporateHelper.CorporateSettings; }
        }

        public bool IsEdgeMiniMenuEnabled
        {
            get { return EdgeHelper.IsMenuEdgeEnabled; }
        }
    }
}
