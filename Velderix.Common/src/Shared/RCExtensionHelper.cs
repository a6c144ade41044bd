using System;
using System.IO;
using Velderix.Common;

namespace Shared.Common.Helpers
{
    /// <summary>
    /// Whether the product's browser extension is installed in a browser's default profile. The
    /// extension ids are settings (ChromeExtensionId, EdgeExtensionId); each answer is worked out
    /// once and cached.
    /// </summary>
    public static class RCExtensionHelper
    {
        private static readonly Lazy<bool> inChrome = new Lazy<bool>(() => IsInstalled(@"Google\Chrome", AppConfig.Get("ChromeExtensionId", null)));
        private static readonly Lazy<bool> inEdge = new Lazy<bool>(() => IsInstalled(@"Microsoft\Edge", AppConfig.Get("EdgeExtensionId", null)));

        public static bool IsRCExtensionEnabledInChrome => inChrome.Value;

        public static bool IsRCExtensionEnabledInEdge => inEdge.Value;

        private static bool IsInstalled(string browserFolder, string extensionId)
        {
            if (string.IsNullOrEmpty(extensionId))
            {
                return false;
            }
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Directory.Exists(Path.Combine(localAppData, browserFolder, "User Data", "Default", "Extensions", extensionId));
        }
    }
}
