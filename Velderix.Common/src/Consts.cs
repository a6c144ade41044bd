using System;
using System.Collections.Generic;
using System.IO;

namespace Velderix.Common
{
    public static class Consts
    {
        /// <summary>
        /// The user's own folder under the application data; settings.json and the WebView2
        /// profiles live here.
        /// </summary>
        public static readonly string UserAppDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velderix");

        public static string AppDataFolder => UserAppDataFolder;

        /// <summary>
        /// The Velderix install folder: the folder this assembly was loaded from, also when the
        /// Office add-in loads it inside an Office program from a shadow copy.
        /// </summary>
        public static readonly string AppExeFolder = Path.GetDirectoryName(new Uri(typeof(Consts).Assembly.CodeBase).LocalPath);

        public const string WebView2UserDataFolder = "WebView2";

        public const string WebView2AddinUserDataFolder = "WebView2Addin";

        /// <summary>
        /// The fixed-version WebView2 runtime shipped next to the program.
        /// </summary>
        public const string WebView2InstallFolder = "WebView2Runtime";

        public const string AppProtocol = "velderix";

        public static readonly IEnumerable<string> OfficeApps = new[] { "Word", "Outlook", "PowerPoint" };

        // Sign-in addresses: {0} UI language, {1} event location, {2} version, {3} the escaped
        // "&state=..." that comes back in the velderix://auth callback.
        public static string AuthVelderixLoginUrlTemplate => AppConfig.Get(nameof(AuthVelderixLoginUrlTemplate), null);
        public static string AuthVelderixRegisterUrlTemplate => AppConfig.Get(nameof(AuthVelderixRegisterUrlTemplate), null);
        public static string AuthFaceBookUrlTemplate => AppConfig.Get(nameof(AuthFaceBookUrlTemplate), null);
        public static string AuthGoogleUrlTemplate => AppConfig.Get(nameof(AuthGoogleUrlTemplate), null);
        public static string AuthAppleUrlTemplate => AppConfig.Get(nameof(AuthAppleUrlTemplate), null);

        /// <summary>
        /// The message ids of the "VelderixGlobalMessage" window message, shared by the program and
        /// the Office add-in.
        /// </summary>
        public enum GLOBAL_NOTIFY_MESSAGE_TYPES
        {
            AUTH = 1,
            AUTH_LOGOUT = 2,
            NotifyLogout = AUTH_LOGOUT,
            SETTINGS_UPDATED = 3,
            SkipSelection = 4,
            SwitchActiveAddinMode = 5
        }
    }
}
