using Microsoft.Win32;

namespace Velderix.Common.Helpers
{
    /// <summary>
    /// Reads the installed WebView2 runtime's version from the EdgeUpdate client key.
    /// </summary>
    public class WebViewRegistryHelper
    {
        private const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public string GetWebViewVersionString()
        {
            // Looks at the WOW6432Node view first, then the native one, and checks machine
            // installs before user installs. The first usable pv found wins.
            foreach (var path in new[] { @"SOFTWARE\WOW6432Node\" + ClientKey, @"SOFTWARE\" + ClientKey })
            {
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using (var key = hive.OpenSubKey(path))
                    {
                        if (key?.GetValue("pv") is string version && version != "" && version != "0.0.0.0")
                        {
                            return version;
                        }
                    }
                }
            }
            return string.Empty;
        }

        public bool IsWebView2Installed()
        {
            return GetWebViewVersionString() != string.Empty;
        }
    }
}
