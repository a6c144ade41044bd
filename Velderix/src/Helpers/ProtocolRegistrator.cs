/*
 * Registers the scheme for the current user only, so no administrator rights are needed, and
 * calling it again overwrites the same values.
 */
using System.IO;
using Microsoft.Win32;
using Velderix.Common;

namespace Velderix.Helpers
{
    public static class ProtocolRegistrator
    {
        /// <summary>
        /// Makes "scheme://..." addresses start the program with the address as its argument
        /// (HKCU\Software\Classes\scheme).
        /// </summary>
        public static void RegisterUriScheme(string scheme, string processName)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme))
            {
                key.SetValue("", "URL:" + scheme);
                // The empty "URL Protocol" value is what makes Windows treat the class as an
                // address scheme.
                key.SetValue("URL Protocol", "");
                using (var command = key.CreateSubKey(@"shell\open\command"))
                {
                    // Both the executable path and %1 are quoted, so spaces in either stay within
                    // a single argument.
                    command.SetValue("", $"\"{Path.Combine(Consts.AppExeFolder, processName)}\" \"%1\"");
                }
            }
        }
    }
}
