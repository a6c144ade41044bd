using System;
using System.Diagnostics;
using Microsoft.Shell;
using Velderix.Helpers;

namespace Velderix
{
    public static class Program
    {
        /// <summary>
        /// A second start hands its arguments (such as the velderix://auth callback) to the running
        /// instance and ends. The first runs the app, and starts again when it asked to restart.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            if (!SingleInstance<App>.InitializeAsFirstInstance("Velderix"))
            {
                return;
            }

            bool restart;
            try
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
                restart = app.ToRestart;
            }
            finally
            {
                SingleInstance<App>.Cleanup();
            }

            if (restart)
            {
                Process.Start(ShortcutHelper.AutoStartPath);
            }
        }
    }
}
