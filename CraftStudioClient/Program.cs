/*
 * Runs the client as a single instance and routes requests from later launches to it over a named
 * pipe. The process whose mutex reports a handle builds the client and, once a username is
 * present, listens on the pipe and runs. Any other process connects to that pipe, writes one
 * message and exits. The message is an open-URI request with its first free argument, or a
 * bring-to-front request. Both unhandled-exception hooks write a timestamped log, show an error
 * box and open the log folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Mono.Options;
using NuclearWinter;

namespace CraftStudio
{
	static class Program
	{
		/// <summary>
		/// Set from the command line before the client is built, then passed to the client's
		/// constructor.
		/// </summary>
		public static bool StartOffline = false;
		
		[STAThread]
		static void Main(string[] args)
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += GlobalUnhandledExceptionHandler;

			// Microsoft recommends to handle both UI and non-UI exceptions.
			Application.ThreadException += GlobalThreadExceptionHandler;

			// The option takes no value, so v is non-null only when the flag is present; arguments
			// the parser does not recognise come back in restArgs.
			var options = new OptionSet() { { "start-offline", v => StartOffline = v != null }, };
			var restArgs = options.Parse(args);
			
			// The using covers both branches, so the mutex is released whether this process runs
			// the client or only forwards a message.
			using (var _mutex = new ApplicationMutex())
			if (_mutex.HasHandle)
			{
				using (var client = new CraftStudioClient(StartOffline))
				{
					// Skip opening if we aren't ready to receive messages (the user is not logged in)
					if (!String.IsNullOrEmpty(client.Authentication.Username))
					{
						// Inbound-only, at most one connected client at a time, and asynchronous
						// so MonitorPipe can use BeginWaitForConnection.
						var pipeServer = new NamedPipeServerStream("CraftStudio", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
						MonitorPipe(pipeServer, client.HandlePipeMessage);
						
						// The first leftover argument is stored before Run so the client can act
						// on it at startup.
						if (restArgs.Count > 0)
							client.URIToOpen = restArgs[0];
							
						client.Run();
					}
				}
			}
			else
			{
				// Connect with no timeout waits until the primary instance's pipe server accepts.
				var pipeClient = new NamedPipeClientStream(".", "CraftStudio", PipeDirection.Out, PipeOptions.Asynchronous);
				pipeClient.Connect();
				var bw = new BinaryWriter(pipeClient);
				
				// An empty or whitespace-only first argument falls back to a bring-to-front
				// request.
				if (restArgs.Count > 0 && !String.IsNullOrWhiteSpace(restArgs[0]))
				{
					// Wire format is one type byte followed, for OpenURI only, by BinaryWriter's
					// length-prefixed string; the handler reads the rest through the same
					// BinaryReader.
					bw.Write((byte)ClientPipeMessageType.OpenURI);
					bw.Write(restArgs[0]);
				}
				else
				{
					bw.Write((byte)ClientPipeMessageType.BringToFront);
				}
				pipeClient.Dispose();
			}
		}
		
		/// <summary>
		/// Handles one connection per wait: reads the type byte, passes the reader to the callback,
		/// disconnects, then re-arms itself. The callback runs on a thread-pool thread, not the
		/// thread that called MonitorPipe.
		/// </summary>
		static void MonitorPipe(NamedPipeServerStream _pipeServer, Action<ClientPipeMessageType, BinaryReader> _raiseCallback)
		{
			_pipeServer.BeginWaitForConnection(result =>
			                                   {
			                                   	_pipeServer.EndWaitForConnection(result);
			                                   	var br = new BinaryReader(_pipeServer);
			                                   	var msgType = (ClientPipeMessageType)br.ReadByte();
			                                   	_raiseCallback(msgType, br);
			                                   	// The server must be disconnected before it can wait
			                                   	// for the next client.
			                                   	_pipeServer.Disconnect();
			                                   	MonitorPipe(_pipeServer, _raiseCallback);
			                                   },
			                                   null);
		}
		
		private static void GlobalUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			// Forces en-US culture so the logged and displayed text does not depend on the user's
			// locale.
			Thread.CurrentThread.CurrentCulture =	CultureInfo.CreateSpecificCulture("en-US");
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			
			Exception ex = null;
			ex = (Exception)e.ExceptionObject;

			string strLogDir = Path.Combine(NuclearGame.ApplicationDataFolderPath, "CraftStudio", "Logs");
			Directory.CreateDirectory(strLogDir);

			// The name resolves to the second in UTC, so two crashes in the same second share a
			// file and File.Create overwrites the first.
			string strLogFileName = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss") + ".log";
			using (var f = File.Create(Path.Combine(strLogDir, strLogFileName)))
			using (var sw = new StreamWriter(f, Encoding.UTF8))
			{
				// Only the outermost exception's type, message and stack trace are written; inner
				// exceptions are not.
				sw.WriteLine(ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
			}

			string strMessage = "CraftStudio has crashed. Sorry about that!\n\nA log has been saved at:\n" +
				Path.Combine(strLogDir, strLogFileName) +
				".\n\nPlease e-mail it to bugs@gamestudio.example with details about what you were doing and I'll try to fix the bug.";

			NuclearGame.ShowErrorMessageBox("Error", strMessage, IntPtr.Zero);
			CraftStudioClient.OpenURL(strLogDir);
		}

		/// <summary>
		/// Same steps as the handler above, for exceptions raised on the Windows Forms UI thread,
		/// which arrive through Application.ThreadException.
		/// </summary>
		private static void GlobalThreadExceptionHandler(object sender,	ThreadExceptionEventArgs e)
		{
			Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			
			Exception ex = null;
			ex = e.Exception;

			string strLogDir = Path.Combine(NuclearGame.ApplicationDataFolderPath, "CraftStudio", "Logs");
			Directory.CreateDirectory(strLogDir);

			string strLogFileName = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss") + ".log";
			using (var f = File.Create(Path.Combine(strLogDir, strLogFileName)))
			using (var sw = new StreamWriter(f, Encoding.UTF8))
			{
				sw.WriteLine(ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
			}

			string strMessage = "CraftStudio has crashed. Sorry about that!\n\nA log has been saved at:\n" +
				Path.Combine(strLogDir, strLogFileName) +
				".\n\nPlease e-mail it to bugs@gamestudio.example with details about what you were doing and I'll try to fix the bug.";

			NuclearGame.ShowErrorMessageBox("Error", strMessage, IntPtr.Zero);
			CraftStudioClient.OpenURL(strLogDir);
		}
	}
}
