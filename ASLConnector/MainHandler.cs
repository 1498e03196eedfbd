using System.Reflection;
using System.Runtime.InteropServices;
using ASLFileHandler;
using PipeConnector;
using IngMar.SDK.Bridge;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;

namespace ASLConnector
{
    /// <summary>
    /// Entry point. It restarts the bridge process, closes other instances of this program, and
    /// starts the pipe server. It stays up for a fixed period, then shuts everything down and
    /// exits.
    /// </summary>
    public class MainHandler
    {
        #region Global Variables
        public static INIConfigHandler INIHandler = new INIConfigHandler(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
        public static Logger ASLLogger = new("ASLConnector", false);
        static bool exiting = false;
        public static Thread? ASLRunThread;
        public static LaerdalBridgeClient? BridgeClient;
        public static VolumesHandler? Volumes;
        public static BreathEffortHandler Effort = new BreathEffortHandler();
        #endregion

        #region Simulator Interface
        private static EventHandler? _handler;
        /// <summary>
        /// The values match the Windows console control event codes passed to the handler.
        /// </summary>
        enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);
        /// <summary>
        /// The delegate is kept in the static _handler field. That keeps it reachable for as long
        /// as native code may call it.
        /// </summary>
        private delegate Boolean EventHandler(CtrlType sig);

        // Application clean up routines upon exit
        private static Boolean Handler(CtrlType sig)
        {
            // Disconnect errors are swallowed so the handler always returns true, which marks the
            // event as handled.
            ASLLogger.Log("ASLHandler", "Exiting/Disconnecting");

            // Clean-up; Dispose COM object pointer:
            try
            {
                if (ASLConnector.State != (byte)ASLConnector.StateEnum.UNCONNECTED)
                {
                    ASLConnector.Disconnect(false);
                }
            }
            catch
            {
            }

            return true;
        }
        #endregion

        public static void Main()
        {

            // Read ASLConnector version
            var connectorVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            ASLLogger.Log("ASLConnector", "**** ISL Connector v" + connectorVersion + " ****", null, false);
            ASLLogger.Log("ASLConnector", "Connecting to Laerdal Bridge...");



            // Ensure there is only one bridge process running and begin a new process
            var bridgeProcesses = Process.GetProcessesByName("LaerdalSimulatorBridge");
            // Kill(true) ends each bridge process together with its child processes. A failure is
            // logged and the loop moves on to the next process.
            if (bridgeProcesses is not null && bridgeProcesses.Length != 0)
            {
                foreach (Process process in bridgeProcesses)
                {
                    try
                    {
                        ASLLogger.Log("BRIDGE", $"Terminating Bridge process {process.Id}...");
                        process.Kill(true);
                        process.WaitForExit();
                        ASLLogger.Log("BRIDGE", $"{process.Id} terminated.");
                    }
                    catch
                    {
                        ASLLogger.Log("BRIDGE", $"Unable to kill errant Bridge process {process.Id}.");
                    }
                }
                // The pause happens only when at least one bridge process was found.
                Thread.Sleep(2000);
            }

            //Check that called directory is correct
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);

            // This relative path resolves against the executable's folder because the current
            // directory was set just above.
            ProcessStartInfo si = new ProcessStartInfo("./" + @"Bridge/LaerdalSimulatorBridge.exe");
            ASLLogger.Log("BRIDGE", "Looking for process at " + Path.GetFullPath(si.FileName));
            Process? bridgeProcess = Process.Start(si);

            ASLLogger.Log("BRIDGE", $"Started {bridgeProcess!.ProcessName} ({bridgeProcess.Id})");
            // Short wait between starting the bridge and creating the client.
            Thread.Sleep(400);


            //connect to Laerdal Bridge.

            BridgeClient = new LaerdalBridgeClient();

            var Message = BridgeClient.Test("Bridge Client");

            // A null reply is logged as FAIL, but startup continues either way.
            ASLLogger.Log("ASLConnector", "Connected with message " + (Message ?? "FAIL"));

            // The file is optional. When it is missing, Settings.Read gets null strings, which
            // convert to 0 or false. The settings that Settings.UpdateValue stored in appSettings
            // are added last, so they take the JSON values' place.
            var stored = System.Configuration.ConfigurationManager.AppSettings;
            IConfiguration Configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json", true, true)
                .AddInMemoryCollection(stored.AllKeys.Select(key => new KeyValuePair<string, string>(key, stored[key]))).Build();

            AppDomain.CurrentDomain.UnhandledException +=  Ad_UnhandledException;

           
            // If ASLConnector is already running, close the other instances:
            var instances = Process.GetProcessesByName("ASLConnector");
            var id = Environment.ProcessId;
            ASLLogger.Log("ASLConnector", $"Found {instances?.Length ?? 0} instance(s).");
            if (instances != null)
            {
                foreach (var p in instances)
                {
                    // The own process is excluded by its ID. Every other process named
                    // ASLConnector is killed.
                    if (p.Id != id)
                    {
                        ASLLogger.Log("PipeConnector", $"Found existing ASLConnector instance with ID {p.Id}. Killing process...");
                        p.Kill();
                        p.WaitForExit();
                    }
                }
            }


            try
            {
                //Check that called directory is correct
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
                
                // Handle Ctrl-C interrupt
                _handler += Handler;
                if (OperatingSystem.IsWindows()) SetConsoleCtrlHandler(_handler, true);

                // Read settings:
                Settings.Read(Configuration);


                Effort.ComputeEffort();
                Effort.Write();
                // Precomputing effort is missing a PropertyListener:
                Effort.PropertyChanged += Effort.Write;
                

                // start named pipe communication
                PipeServer.ConnectedEvent += PipeServerConnectThread;
                // Each client connection is handled by PipeServerConnectThread.
                PipeServer.Run();

                // Idle for a while, printing a debug message periodically:
                Thread.Sleep(1000);
                DateTime idleStart = DateTime.Now;
                int debugCounter = 0;
                // Runs for about 10 seconds after the 1-second pause. The log line appears every
                // sixth 500 ms tick, about every 3 seconds.
                while ((DateTime.Now - idleStart).TotalSeconds < 10)
                {
                    Thread.Sleep(500);
                    if (++debugCounter > 5)
                    {
                        debugCounter = 0;
                        ASLLogger.Log("ASLConnector", "ASLConnector Idling");
                    }
                }

                // Now we close/exit ASL...

                // Attempt end session if needed
                try
                {
                    // Shutdown order: end the session, wait up to 1 s for the run thread,
                    // disconnect, close the bridge client, then kill any remaining bridge
                    // processes.
                    ASLConnector.EndSim();
                    if (ASLRunThread is not null && !ASLRunThread.Join(1000))
                    {
                        // .NET 5 and later have no Thread.Abort; there Environment.Exit below ends the thread.
#if NETFRAMEWORK
                        ASLRunThread?.Abort();
#endif
                    }

                }
                catch (Exception e)
                {
                    ASLLogger.Log("ASLConnector","Error while stopping... " + e.Message);
                }
                            
                // Disconnect from ASL
                try
                {
                    ASLConnector.Disconnect(false);
                }
                catch (Exception e)
                {
                    ASLLogger.Log("ASLConnector", "Error while disconnecting... " + e.Message);
                }
                
           
                // Close the bridge client:
                ASLLogger.Log("ASLConnector", "Closing Bridge.");
                try
                {
                    BridgeClient?.Exit();
                }
                catch (Exception e)
                {
                    ASLLogger.Log("ASLConnector", "Bridge client closed but threw an exception " + e.Message);
                }
                exiting = true;
                try
                {
                    if (Process.GetProcessesByName("LaerdalSimulatorBridge") is not null && Process.GetProcessesByName("LaerdalSimulatorBridge").Length != 0)
                    {
                        foreach (Process process in Process.GetProcessesByName("LaerdalSimulatorBridge"))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    }
                }
                catch (Exception e)
                {
                    ASLLogger.Log("ASLConnector", "Bridge closed but threw an exception " + e.Message);
                }

                ASLLogger.Log("ASLConnector", "Disconnected.");
            }
            catch (Exception e)
            {
                var message = new StringWriter();
                message.WriteLine("Unhandled exception caught: {0}", e);
                ASLLogger.Log("MainHandler", message.ToString());
            }

            try
            {
                ASLLogger.Log("GENERAL", "Closing application.");

                // Exit ends the process, including foreground threads still serving pipes.
                Environment.Exit(0);
            }
            catch (Exception e) { }
        }

        private static void BridgeClient_Error(object? sender, ErrorEventArgs e)
        {
            ASLLogger.Log("BRIDGE", "Error in Bridge: " + e.GetException().Message);
        }

        private static void Ad_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                // Only logs. The runtime still terminates the process after an unhandled
                // exception.
                ASLLogger.Log("GLOBAL", "An unhandled exception occurred: " + ex.Message + "\n\n" + ex.StackTrace);
            }
            catch (Exception ex)
            {
                
            }
        }


        // This thread is launched at connection (see PipeServer).
        // A instance of ServerThread is given as parameter; this instance provide access to a pipe to return data.

        private static void PipeServerConnectThread(object? sender, ConnectedEventArgs e)
        {
            // Added 100ms delay between connections to let client set up another thread for new pipe.
            Thread.Sleep(100);

            // Note that a interface connector derives a Pipe, its send/recv function is thus available
            PipeServer.ServerThread thisPipe = e.Server;

            // One command handler per connection. Closing it closes the pipe, and a broken pipe
            // closes it.
            PipeConnector.ClientDataHandler.MainHandler main_command_handler = new(thisPipe);
            main_command_handler.CloseEvent += delegate (object? handler, EventArgs args)
                {
                    thisPipe.Close();
                };

            thisPipe.PipeBrokenEvent += delegate (object? handler, EventArgs args)
            {
                main_command_handler.Close();
            };


            // These instances are not kept here; each constructor receives the per-connection
            // handler and thread ID.
            new CommandHandler.BreathByBreathHandler(main_command_handler, e.ThreadID);
            new CommandHandler.ConfigHandler(main_command_handler, e.ThreadID);
            new CommandHandler.FilteredHandler(main_command_handler, e.ThreadID);
            new CommandHandler.LaerdalHandler(main_command_handler, e.ThreadID);
            new CommandHandler.ParameterHandler(main_command_handler, e.ThreadID);
            new CommandHandler.PneumoHandler(main_command_handler, e.ThreadID);
            new CommandHandler.RawHandler(main_command_handler, e.ThreadID);
            new CommandHandler.ServerHandler(main_command_handler, e.ThreadID);
            new CommandHandler.SessionHandler(main_command_handler, e.ThreadID);
        }
    }
}
