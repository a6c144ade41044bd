/*
 * Reads Edge's setting for its own mini menu over selected text: a policy value in the registry
 * wins, and if none is found the Default profile's Preferences file decides, with any read or
 * parse failure giving false.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace QuickSearchRuntime.Helpers
{
    public static class EdgeHelper
    {
        /// <summary>
        /// Whether Edge shows its own mini menu over selected text: the QuickSearchShowMiniMenu
        /// policy when set, else the show_mini_menu preference of the default profile.
        /// </summary>
        public static bool IsMenuEdgeEnabled
        {
            get
            {
                // The machine hive is read before the user hive, so a machine policy overrides a
                // user one; a value of any type other than a DWORD is skipped.
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Edge"))
                    {
                        if (key?.GetValue("QuickSearchShowMiniMenu") is int policy)
                        {
                            return policy != 0;
                        }
                    }
                }
                try
                {
                    var preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Microsoft\Edge\User Data\Default\Preferences");
                    // The "$..show_mini_menu" path finds the key at any depth; a missing file or
                    // key gives false, and a second match makes SelectToken throw, which ends in
                    // the catch.
                    return File.Exists(preferences) &&
                           JObject.Parse(File.ReadAllText(preferences)).SelectToken("$..show_mini_menu")?.Value<bool>() == true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
