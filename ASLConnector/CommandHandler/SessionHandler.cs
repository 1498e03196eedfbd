/*
 * Turns space- or tab-separated session commands from a pipe client into actions on the static
 * ASLConnector and Settings, and sends replies back through OnSend. ExecuteCommands switches on
 * the first token. Connecting, announcing, device queries, ending, disconnecting and firmware
 * updates each run on a new thread, so the caller returns at once. State replies share one format:
 * the device label, a tab, the state, a tab. The "announcement" and "subscribeWaveformToggle"
 * commands add handlers to events with +=, so each repeat of them adds another subscription.
 */
using PipeConnector.ClientDataHandler;
using PipeConnector;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace ASLConnector.CommandHandler
{
	public class SessionHandler : SpecificCommandHandler
	{
		private static readonly string _header = "Session:";   // Command header used by outside classes
		private readonly int thread_id;
		/// <summary>
		/// Label sent at the start of every state reply; it keeps this default until ASLConnect
		/// completes.
		/// </summary>
		private string device = "No Device";

		public override string Header
		{
			get { return _header; }
		}

		public SessionHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
		{
			thread_id = ThreadID;
		}

		public override void ExecuteCommands(string[] Commands)
		{
			// Commands[0] is read below, so an empty array returns before any logging.
			if (Commands.Length == 0)
				return;

			MainHandler.ASLLogger.Log("Session X", $"Command data received - {Commands[0]}");

			switch (Commands[0])
			{
				// Announcement from a session controller. - ASL should stop its auto startup procedure and give it the full control
				case "announcement":
					ASLConnector.RemoteControlled = true;
					// From now on every StateChange pushes a state reply to this client, on
					// whatever thread raises the event.
					ASLConnector.StateChange += SendSessionData;
					MainHandler.ASLLogger.Log("SessionControl", $"A session controller announced its presence on thread [{thread_id}]. Stop auto startup and give it the full control");
					var announceThread = new Thread(SessionAnnouncement);
					// The apartment state is set only on Windows, because SetApartmentState is
					// only supported there.
					if (OperatingSystem.IsWindows()) announceThread.SetApartmentState(ApartmentState.STA);
					announceThread.Start();
					break;

				case "getdevice":	// Get device data
					MainHandler.ASLLogger.Log("SessionControl", $"Device change invoked from thread [{thread_id}]");
					var deviceThread = new Thread(GetDeviceData);
					if (OperatingSystem.IsWindows()) deviceThread.SetApartmentState(ApartmentState.STA);
					deviceThread.Start();
					break;

				case "connect":		// Achieve the connection
					MainHandler.ASLLogger.Log("SessionControl", $"connect invoked from thread [{thread_id}]");
					var connectThread = new Thread(ASLConnect);
					if (OperatingSystem.IsWindows()) connectThread.SetApartmentState(ApartmentState.STA);
					connectThread.Start();
					break;

				case "simulate":        // Start the simulation
					// A paused simulation is resumed rather than restarted, and the return skips
					// the run-thread logic below.
					if (ASLConnector.State == (byte)ASLConnector.StateEnum.PAUSED)
					{
						ASLConnector.ResumeSim();
						MainHandler.ASLLogger.Log("SessionControl", $"simulation was resumed");
						return;
					}
					
					// A new run thread is made only when none exists or the last one has finished,
					// so repeated "simulate" commands cannot start two runs.
					if (MainHandler.ASLRunThread is null || !MainHandler.ASLRunThread.IsAlive)
					{
						MainHandler.ASLLogger.Log("SessionControl", $"simulate invoked from thread [{thread_id}]");
						if (MainHandler.ASLRunThread != null && MainHandler.ASLRunThread.IsAlive)
						{
							MainHandler.ASLLogger.Log("SessionControl", $"Already running...");
							break;
						}
						MainHandler.ASLLogger.Log($"DEVICE", $"Starting device {"simulation"}");
						// The thread is kept on MainHandler so that later "simulate" commands can
						// check whether it is still alive.
						MainHandler.ASLRunThread = new Thread(() => ASLConnector.RunSim());
						if (OperatingSystem.IsWindows()) MainHandler.ASLRunThread.SetApartmentState(ApartmentState.MTA);
						MainHandler.ASLRunThread.Start();
					}
					else
					{
						MainHandler.ASLLogger.Log("SessionControl", $"simulate invoked but still running: NOP");
					}
					break;

				case "pausesimulation":
					// State is set to PAUSED only when PauseSim reports success, and that PAUSED
					// state is what lets the next "simulate" resume.
					if (ASLConnector.PauseSim())
					{
						MainHandler.ASLLogger.Log("SessionControl", $"simulation paused");
						ASLConnector.State = (byte)ASLConnector.StateEnum.PAUSED;
					}
					else
						MainHandler.ASLLogger.Log("SessionControl", $"pause invoked but ASL is in the wrong state: NOP");
					break;

				case "endsimulation":	// End the simulation
					MainHandler.ASLLogger.Log("SessionControl", $"endsimulation invoked from thread [{thread_id}]");
					var endThread = new Thread(() => ASLConnector.EndSim());
					endThread.Start();
					break;

				case "disconnect":		// Disconnect
					MainHandler.ASLLogger.Log("SessionControl", $"disconnect invoked from thread [{thread_id}]");
					var disconnectThread = new Thread(() => ASLConnector.Disconnect(false));
					disconnectThread.Start();
					break;

				case "updateFirmware":		// Update the firmware
					MainHandler.ASLLogger.Log("SessionControl", $"updateFirmware invoked from thread [{thread_id}]");
					var firmwareThread = new Thread(() => ASLConnector.updateFirmware());
					firmwareThread.Start();
					break;

				case "updateConversion":          // User wants to change the conversion
					MainHandler.ASLLogger.Log("SessionControl", $"updateConversion invoked from thread [{thread_id}]");
					// Without a second token, or with a name that is no conversion, Conditions
					// stays as it was.
					if (Commands.Length > 1 && Enum.TryParse(Commands[1], out Settings.ConditionsEnum conditions))
						Settings.Conditions = (ushort)conditions;
					break;

				case "updateManikinPresent":          // User wants to change manikinPresent
					// A value token is required, as in "updateManikinPresent true".
					// Convert.ToBoolean accepts "true" or "false" in any case and throws
					// FormatException otherwise, which is not caught here.
					if (Commands.Length < 2)
						break;
					MainHandler.ASLLogger.Log("SessionControl", $"updateManikinPresent invoked from thread [{thread_id}]. Set to {Commands[1]}");
					Settings.ManikinPresent = Convert.ToBoolean(Commands[1]);
					break;

				case "updateShowAllWaveforms":          // User wants to change showAllWaveforms
					if (Commands.Length < 2)
						break;
					MainHandler.ASLLogger.Log("SessionControl", $"updateShowAllWaveforms invoked from thread [{thread_id}]. Set to {Commands[1]}");
					Settings.ShowAllWaveforms = Convert.ToBoolean(Commands[1]);
					break;
				case "subscribeWaveformToggle":          // Client subscribes to waveform toggle changes
					MainHandler.ASLLogger.Log("SessionControl", $"Client on thread [{thread_id}] subscribed to waveform toggle");
					Settings.WaveformToggleChange += SendWaveformToggleStatus;
					break;
				case "getWaveformToggle":          // Client requests the waveform toggle status
					MainHandler.ASLLogger.Log("SessionControl", $"Client on thread [{thread_id}] requested waveform toggle status");
					// The reply looks like "ShowAllWaveforms\tTrue\t", with the same layout that
					// SendWaveformToggleStatus uses.
					OnSend(new DataEventArgs($"ShowAllWaveforms\t{Settings.ShowAllWaveforms}\t"));
					break;

				default:
					MainHandler.ASLLogger.Log("SessionControl", $"Client on thread [{thread_id}] said {Commands[0]}");
					// The length check needs at least two characters after "ip:", so "ip:x" is
					// ignored. Index 3 is where the text after the prefix starts.
					if (Commands[0].StartsWith("ip:") && Commands[0].Length > 4)
					{
						string ip = Commands[0][3..];
						TrySetIP(ip);
					}
					break;
			}
		}

		/// <summary>
		/// Text that is blank or does not parse as an address leaves ManikinIPAddress unchanged.
		/// </summary>
		private void TrySetIP(string ip)
		{
			IPAddress address = null;
			if (!string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out address))
				ASLConnector.ManikinIPAddress = address;
		}


		/// <summary>
		/// This runs on its own thread and sends the current label and state to the controller that
		/// announced itself.
		/// </summary>
		private void SessionAnnouncement()
		{
			OnSend(new DataEventArgs(device + "\t" + ASLConnector.State.ToString() + "\t"));

		}

		private void SendSessionData(object sender, EventArgs e)
		{
			MainHandler.ASLLogger.Log("DEBUG STATE", $"State is {ASLConnector.State}");

			OnSend(new DataEventArgs(device + "\t" + ASLConnector.State.ToString() + "\t"));
		}

		private void SendWaveformToggleStatus(object sender, EventArgs e)
		{
			MainHandler.ASLLogger.Log("SessionHandler", $"Sending waveform toggle status {Settings.ShowAllWaveforms}");

			OnSend(new DataEventArgs($"ShowAllWaveforms\t{Settings.ShowAllWaveforms}\t"));
		}

		private void GetDeviceData()
		{
			MainHandler.ASLLogger.Log("DEBUG STATE 2", $"State is {ASLConnector.State}");

			OnSend(new DataEventArgs(device + "\t" + ASLConnector.State.ToString() + "\t"));
		}

		/// <summary>
		/// Blocks this worker thread until Connect finishes, then updates the lung model and builds
		/// the label. An empty DeviceIdentifier falls back to localDevice's ConnectionType, giving
		/// "ALM - " followed by that type.
		/// </summary>
		private void ASLConnect()
		{
			MainHandler.ASLLogger.Log("SessionControl", "Connection Thread Started");
			try
			{
				// Wait rethrows a failed connect as an exception. The catch below swallows it, so
				// no reply is sent and device keeps its previous label.
				ASLConnector.Connect().Wait();
				System.Threading.Thread.Sleep(200);
				ASLConnector.localDevice?.UpdateLungModel();
				var name = string.IsNullOrEmpty(ASLConnector.DeviceIdentifier) ? ASLConnector.localDevice?.ConnectionType : ASLConnector.DeviceIdentifier;
				// The label is stored in the field so that later replies from SendSessionData,
				// GetDeviceData and SessionAnnouncement carry it.
				device = $"ALM - {name}";

				// Update device label
				OnSend(new DataEventArgs(device + "\t" + ASLConnector.State + "\t"));
			}
			catch (Exception e)
			{ }
		}
	}
}
