using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Velderix.Common
{
    /// <summary>
    /// The add-in's registration with each Office program, under HKCU.
    /// </summary>
    public static class OfficeRegistry
    {
        public const string AddinProgId = "Velderix.OfficeAddin";

        /// <summary>
        /// One HKCU key per program. For example, "Word" gives
        /// Software\Microsoft\Office\Word\Addins\Velderix.OfficeAddin.
        /// </summary>
        private static string AddinKey(string app) => $@"Software\Microsoft\Office\{app}\Addins\{AddinProgId}";

        public static void RegisterOffice(string app)
        {
            // CreateSubKey opens the key if it already exists, so registering again overwrites the
            // values.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(app)))
            {
                key.SetValue("FriendlyName", "Velderix");
                key.SetValue("Description", "Velderix translator");
                // 3: load at startup.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        public static void UnregisterOffice(string app)
        {
            // false: no exception if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey(app), false);
        }

        public static bool IsRegisteredOffice(string app)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AddinKey(app)))
            {
                // Only a DWORD LoadBehavior of 3 counts as registered. Any other value or value
                // type reads as not registered.
                return key?.GetValue("LoadBehavior") is int loadBehavior && loadBehavior == 3;
            }
        }
    }

    public static class OfficeParams
    {
        private static readonly Dictionary<string, string> executables = new Dictionary<string, string>
        {
            { "Word", "WINWORD.EXE" },
            { "Outlook", "OUTLOOK.EXE" },
            { "PowerPoint", "POWERPNT.EXE" }
        };

        /// <summary>
        /// The registry is read once, on first use, and cached for the life of the process. Every
        /// name in Consts.OfficeApps needs an entry in executables, or the lookup throws.
        /// </summary>
        private static readonly Lazy<IDictionary<string, bool>> apps = new Lazy<IDictionary<string, bool>>(() =>
            Consts.OfficeApps.ToDictionary(app => app, app => IsInstalled(executables[app])));

        /// <summary>
        /// For each Office program the add-in supports, whether it is installed.
        /// </summary>
        public static IDictionary<string, bool> Apps => apps.Value;

        private static bool IsInstalled(string exe)
        {
            // The only check is whether the App Paths key exists, and only under HKLM.
            using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{exe}"))
            {
                return key != null;
            }
        }
    }
}
