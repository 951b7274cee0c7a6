/*
 * Lets a second launch of the program make the running instance show its window, through a local
 * named pipe. StartListening runs a background thread that reopens a pipe server, reads one line
 * per client and calls the callback when the line is the show-window command;
 * NotifyExistingInstance connects to the same pipe and writes that command. Both sides build the
 * pipe name from the current user's SID, the cleaned app name and a fixed suffix, so they must
 * receive the same app name to meet.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Camera.Common;
using log4net;

namespace Camera.UI
{
	/// <summary>
	/// Реализует сигнальный вызов уже запущенного экземпляра программы при повторном запуске программы. 
	/// </summary>
	/// <remarks>Иначе при повторном запуске окно не появляется, и пользователь не видит причин запуска.</remarks>
	internal static class MultipleInstancesManager
	{
		private static bool isListening = false;
		private static Thread listenerThread;
		private const string NamedPipeSuffix = "b546191c46b4";
		private const string Command = "SHOW_WINDOW";

		private static readonly ILog Log =
			LogManager.GetLogger(typeof(MultipleInstancesManager));

		public static void StartListening(string appName, Action commandReceivedAction)
		{
			// The flag keeps repeated calls from starting a second thread until StopListening
			// resets it.
			if (!isListening)
			{
				isListening = true;
				listenerThread = new Thread(() =>
				{
					try
					{
						PipeSecurity pipeSecurity = new PipeSecurity();
						SecurityIdentifier pipeSecurityId = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
						pipeSecurity.AddAccessRule(new PipeAccessRule(
							pipeSecurityId, PipeAccessRights.ReadWrite, AccessControlType.Allow));

						string pipeName = WindowsIdentity.GetCurrent().User + appName.TrimExtraSymbols() + NamedPipeSuffix;

						while (true)
						{
							// Each connection gets a fresh inbound server that allows one instance
							// of this name; it is disposed before the next iteration creates
							// another.
							using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(
								pipeName, PipeDirection.In, 1,
								PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, pipeSecurity))
							{
								pipeServer.WaitForConnection();

								using (var reader = new System.IO.StreamReader(pipeServer))
								{
									var action = reader.ReadLine();

									if (action == Command)
									{
										// The callback runs on the listener thread, not on the
										// thread that called StartListening.
										commandReceivedAction();
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						// Any exception, including one thrown by the callback, ends the loop and
						// the thread after logging.
						Log.Error(@"Internal error: " + e.Message);
					}
				});
				listenerThread.IsBackground = true;
				listenerThread.Start();
			}
		}

		public static void StopListening()
		{
			isListening = false;
			if (listenerThread != null && listenerThread.IsAlive)
			{
				listenerThread.Join(1000);
			}
		}

		public static bool NotifyExistingInstance(string appName)
		{
			try
			{
				string pipeName = WindowsIdentity.GetCurrent().User + appName.TrimExtraSymbols() + NamedPipeSuffix;
				using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(
					@".", pipeName, PipeDirection.Out, PipeOptions.None))
				{
					// Throws when no server accepts within one second; the catch turns that into a
					// false result.
					pipeClient.Connect(1000);

					using (var sw = new System.IO.StreamWriter(pipeClient))
					{
						sw.WriteLine(Command);
						sw.Flush();
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.Error(@"Could not notify existing instance: " + ex.Message);
				return false;
			}
		}
	}
}
