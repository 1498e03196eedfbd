/*
 * Handles manikin-server commands for one client, where only the first command element selects the
 * action. "connect:" connects the shared BridgeClient on a background thread, passing the second
 * element when present, and on success makes sure MainHandler.Volumes exists. "subscribetype:"
 * hooks the bridge's manikin type and state change events so each change is pushed to this client
 * as a tab-delimited message. Any other first element is only logged.
 */
using ASLFileHandler;
using PipeConnector;
using PipeConnector.ClientDataHandler;
using System;

namespace ASLConnector.CommandHandler
{
    class LaerdalHandler : SpecificCommandHandler
    {
        private static readonly string _header = "Laerdal:";
        private readonly int thread_id;

        public override string Header
        {
            get { return _header; }
        }

        private bool alreadyConnected;

        public LaerdalHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
        }

        public override void ExecuteCommands(string[] Commands)
        {
            // Commands[0] is read with no length check, so the array must hold at least one
            // element.
            MainHandler.ASLLogger.Log("LAERDALHANDLER", "Command: " + Commands[0], null);
            switch (Commands[0])
            {
                case "connect:":
                    MainHandler.ASLLogger.Log("LaerdalHandler", "Client on thread[" + thread_id + "] invoked connection with Laerdal manikin server " + (Commands.Length > 1 ? Commands[1] : null));
                    try
                    {
                        // The connect runs on its own thread, so ExecuteCommands returns at once
                        // and the result is handled inside that thread.
                        System.Threading.Thread newThread = new System.Threading.Thread(() => {
                            
                            MainHandler.ASLLogger.Log("LaerdalHandler", "Connecting to " + (Commands.Length > 1 ? Commands[1] : null));
                            // With a single command element the connect target passed is null.
                            bool result = MainHandler.BridgeClient.Connect(Commands.Length > 1 ? Commands[1] : null);
                            System.Threading.Thread.Sleep(100);
                            if (result)
                            {
                                alreadyConnected = true;
                                // The manikin volumes follow the simulation from the first connect on.
                                MainHandler.Volumes ??= new VolumesHandler(MainHandler.BridgeClient);
                            }
                            return;
                        });
                        // The apartment state must be set before Start and is only supported on
                        // Windows, hence the operating-system check.
                        if (OperatingSystem.IsWindows()) newThread.SetApartmentState(System.Threading.ApartmentState.STA);
                        newThread.Start();

                    }
                    catch (Exception ex)
                    {
                        MainHandler.ASLLogger.Log("COMMAND", "Help: " + ex.Message + "\n\n" + ex.StackTrace);
                    }
                    break;
                case "subscribetype:":
                    MainHandler.ASLLogger.Log("LaerdalHandler", "A plugin on thread [" + thread_id + "] subscribed to manikin type.");
                    MainHandler.BridgeClient.ManikinTypeChange += SendManikinType;
                    MainHandler.BridgeClient.ManikinStateChange += SendManikinState;
                    break;
                default:
                    MainHandler.ASLLogger.Log("LaerdalHandler", "Client on thread[" + thread_id + "] called an unknown command " + Commands[0]);
                    //Command not recognized
                    break;
            }
        }

        private void SendManikinType(object sender, EventArgs e)
        {
            MainHandler.ASLLogger.Log("LaerdalHandler", "Sending manikin type " + MainHandler.BridgeClient.ManikinType);
            
            // The message is the tag, a tab, the type's string form and a closing tab, so a type
            // shown as T goes out as "ManikinType:\tT\t".
            OnSend(new DataEventArgs("ManikinType:" + "\t" + MainHandler.BridgeClient.ManikinType + "\t"));            
        }

        private void SendManikinState(object sender, EventArgs e)
        {
            // Uses the same tag-tab-value-tab layout as the manikin type message.
            OnSend(new DataEventArgs("ManikinState:" + "\t" + MainHandler.BridgeClient.ManikinState + "\t"));
        }
    }
}
