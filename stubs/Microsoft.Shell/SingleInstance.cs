// Stand-in for Microsoft.Shell's SingleInstance: the first instance of an application holds a
// named mutex and listens on a named pipe; a later launch sends its command line there and exits,
// and the first instance gets it through ISingleInstanceApp.SignalExternalCommandLineArgs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static string pipeName;
        private static volatile bool listening;

        /// <summary>
        /// The command line of this process.
        /// </summary>
        public static IList<string> CommandLineArgs { get; private set; }

        /// <summary>
        /// Returns true for the first instance. A later instance hands its command line to the
        /// first one and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            CommandLineArgs = Environment.GetCommandLineArgs().ToList();
            string applicationIdentifier = uniqueName + Environment.UserName;
            pipeName = applicationIdentifier + ":SingleInstanceIPCChannel";

            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                listening = true;
                var listener = new Thread(Listen) { IsBackground = true, Name = "SingleInstance listener" };
                listener.Start();
            }
            else
            {
                SignalFirstInstance(CommandLineArgs);
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            listening = false;
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(3000);
                    using (var writer = new StreamWriter(client))
                    {
                        foreach (string arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                // The first instance is shutting down and no longer listens.
            }
            catch (IOException)
            {
            }
        }

        private static void Listen()
        {
            while (listening)
            {
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
                {
                    server.WaitForConnection();
                    var args = new List<string>();
                    using (var reader = new StreamReader(server))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            args.Add(line);
                        }
                    }

                    Application application = Application.Current;
                    if (listening && application != null)
                    {
                        application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
                    }
                }
            }
        }
    }
}
