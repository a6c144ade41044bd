using System.Diagnostics;
using System.Threading.Tasks;

namespace Velderix.Helpers
{
    public static class UriHelper
    {
        /// <summary>
        /// Opens the address in the default browser.
        /// </summary>
        public static Task OpenWebUrl(string url)
        {
            return Task.Factory.StartNew(() => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        }
    }

    public static class ShortcutHelper
    {
        /// <summary>
        /// The program's executable, which autostart and a restart run.
        /// </summary>
        public static string AutoStartPath => Process.GetCurrentProcess().MainModule.FileName;
    }
}
