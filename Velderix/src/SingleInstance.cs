using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Keeps one instance per user: a named mutex tells whether this is the first, and a named
    /// pipe carries a later instance's arguments to the first, which gets them on its UI thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var applicationId = uniqueName + "_" + Environment.UserName;
            var pipeName = applicationId + "_args";
            singleInstanceMutex = new Mutex(true, applicationId, out bool firstInstance);
            if (firstInstance)
            {
                new Thread(() => ListenForArguments(pipeName)) { IsBackground = true }.Start();
            }
            else
            {
                SendArguments(pipeName, Environment.GetCommandLineArgs().Skip(1).ToList());
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            singleInstanceMutex?.ReleaseMutex();
            singleInstanceMutex?.Close();
            singleInstanceMutex = null;
        }

        private static void ListenForArguments(string pipeName)
        {
            while (true)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        var args = JsonConvert.DeserializeObject<List<string>>(new StreamReader(server).ReadToEnd());
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            ((TApplication)Application.Current).SignalExternalCommandLineArgs(args ?? new List<string>())));
                    }
                }
                catch (IOException)
                {
                    // A broken connection; wait for the next one.
                }
            }
        }

        private static void SendArguments(string pipeName, IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    // The writer comes after Connect: disposing it flushes, which an unconnected pipe refuses.
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.Write(JsonConvert.SerializeObject(args));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                // The first instance is closing.
            }
        }
    }
}
