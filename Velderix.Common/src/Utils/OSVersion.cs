using Microsoft.Win32;

namespace Velderix.Common.Utils
{
    public static class OSVersion
    {
        /// <summary>
        /// The Windows build number from the registry (Environment.OSVersion reports an older
        /// version to a program without a compatibility manifest); 0 when unknown.
        /// </summary>
        public static int BuildNumber
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var build) ? build : 0;
                }
            }
        }
    }
}
