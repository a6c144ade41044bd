using System;
using System.Configuration;
using System.IO;

namespace Velderix.Common
{
    /// <summary>
    /// The settings of the program's Velderix.exe.config in the install folder, so that the Office
    /// add-in, which runs inside an Office program, reads the same values.
    /// </summary>
    public static class AppConfig
    {
        private static readonly Lazy<KeyValueConfigurationCollection> settings = new Lazy<KeyValueConfigurationCollection>(() =>
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Consts.AppExeFolder, "Velderix.exe.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
        });

        public static string Get(string key, string defaultValue)
        {
            return settings.Value[key]?.Value ?? defaultValue;
        }

        public static string ProcessName => Get(nameof(ProcessName), "Velderix.exe");

        public static string RunAppPath => Get(nameof(RunAppPath), "web/index.html");

        public static string PopupRunAppPath => Get(nameof(PopupRunAppPath), "web/index.html");

        public static bool OpenDevTools => bool.TryParse(Get(nameof(OpenDevTools), null), out var value) && value;

        public static int CheckForUpdatesEveryMinutes => int.TryParse(Get(nameof(CheckForUpdatesEveryMinutes), null), out var value) ? value : 0;

        public static int WindowsMinBuildNumber => int.TryParse(Get(nameof(WindowsMinBuildNumber), null), out var value) ? value : 0;

        /// <summary>
        /// The address of the update manifest, read by the program's Updater.
        /// </summary>
        public static string UpdateFeedUrl => Get(nameof(UpdateFeedUrl), null);
    }
}
