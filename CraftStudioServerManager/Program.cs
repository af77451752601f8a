
/*
 * Runs one instance of the server manager at a time. Command-line options are parsed into static
 * fields, and the application mutex then decides whether this process is the first one. The first
 * process creates the manager and a named pipe server, and passes each one-byte pipe message to
 * the manager while it runs. A later process connects to that pipe, sends 0 (or 1 when asked to
 * notify) and exits.
 */
using Microsoft.Xna.Framework;
using Mono.Options;
using NuclearWinter;
using System;
using System.IO.Pipes;
using System.Windows.Forms;

namespace CraftStudio
{
    static class Program
    {
        /// <summary>
        /// Set only by the "username=" option, which requires a value; stays null when the option
        /// is absent.
        /// </summary>
        public static string Username;
        public static bool StartMinimized = false;
        public static bool AutoStartLocalServer = false;
        public static bool NotifyIfStillRunning = false;

        [STAThread]
        static void Main(string[] args)
        {
            // Flag options without "=" get a non-null value when present, so each comparison turns
            // presence into true.
            var p = new OptionSet()
            {
                { "username=", v => Username = v },
                { "start-minimized", v => StartMinimized = (v != null) },
                { "local-server", v => AutoStartLocalServer = (v != null) },
                { "notify-if-still-running", v => NotifyIfStillRunning = (v != null) }
            };
            p.Parse(args);

            using (var mutex = new ApplicationMutex())
            {
                if (mutex.HasHandle)
                {
                    // With the notify flag set and no running instance, the process exits without
                    // starting anything.
                    if (!NotifyIfStillRunning)
                    {
                        // Single instance
                        using (var application = new CraftStudioServerManager(Username))
                        {
                            var pipeServer = new NamedPipeServerStream(
                                "CraftStudioServerManager",
                                PipeDirection.In,
                                maxNumberOfServerInstances: 1,
                                transmissionMode: PipeTransmissionMode.Byte,
                                options: PipeOptions.Asynchronous);
                            MonitorPipe(pipeServer, b => application.HandlePipeMessage(b));

                            application.Run();
                        }
                    }
                }
                else
                {
                    // Other instance is running
                    if (!StartMinimized)
                    {
                        // Activate the current instance
                        var pipeClient = new NamedPipeClientStream(
                            ".", "CraftStudioServerManager", 
                            PipeDirection.Out, 
                            PipeOptions.Asynchronous);

                        // Connect without a timeout waits until the running instance's pipe server
                        // is listening.
                        pipeClient.Connect();

                        // Notify
                        if (NotifyIfStillRunning)
                            pipeClient.WriteByte(1);
                        else 
                            pipeClient.WriteByte(0);

                        pipeClient.Dispose();
                    }
                }                
            }
        }

        private static void MonitorPipe(NamedPipeServerStream _pipeServer, Action<byte> _raiseCallback)
        {
            _pipeServer.BeginWaitForConnection(_result =>
            {
                _pipeServer.EndWaitForConnection(_result);

                // If the client closes without writing, ReadByte returns -1, which the cast turns
                // into 255.
                var pipeResult = (byte)_pipeServer.ReadByte();
                _raiseCallback(pipeResult);

                _pipeServer.Disconnect();
                // Re-arming after Disconnect lets the single allowed server instance accept the
                // next client; the callback runs on a thread-pool thread.
                MonitorPipe(_pipeServer, _raiseCallback);
            }, null);
        }
    }
}
