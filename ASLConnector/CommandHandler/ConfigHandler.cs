/*
 * Handles "Config:" commands from one client: it loads config files, whole or by module, into the
 * shared ASLParameterManager.VR3Handler, and diffs the current config against another file. The
 * verbose and diff commands then stream a result back through OnSend. Each module goes out as one
 * tab-separated message, and a final "complete" message follows. Diff commands run on their own
 * thread, so ExecuteCommands returns before the diff is sent. After any command, known or not, the
 * device's effort profile is refreshed from MainHandler.Effort.
 */
using ASLFileHandler;
using PipeConnector;
using System.Collections.Generic;
using System.Linq;
using PipeConnector.ClientDataHandler;

namespace ASLConnector.CommandHandler
{
    public class ConfigHandler : SpecificCommandHandler
    {
        private static readonly string _header = "Config:";
        /// <summary>
        /// Used only to tag log messages with the client's thread.
        /// </summary>
        private readonly int thread_id;

        public override string Header
        {
            get { return _header; }
        }

        public ConfigHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
        }

        /// <summary>
        /// Commands[0] is the action name including its trailing colon, Commands[1] is a file path,
        /// and any later elements are module names.
        /// </summary>
        public override void ExecuteCommands(string[] Commands)
        {
            MainHandler.ASLLogger.Log("Config", "Command: " + Commands[0], null);
            switch (Commands[0])
            {
                case "read:":
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "] invoked reading: " + Commands[1]);
                    ASLParameterManager.VR3Handler.MakeFromFile(Commands[1]);
                    break;
                case "readpart:":
                    List<string> readModules = new List<string>();
                    string readModuleNames = "";
                    // Module names start at index 2 and are joined with no separator for the log,
                    // so {"readpart:","f","a","b"} logs "ab".
                    for(int i = 2; i < Commands.Length; i++)
                    {
                        readModules.Add(Commands[i]);
                        readModuleNames += Commands[i];
                    }
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "] invoked reading the modules: " + readModuleNames + " from file: " + Commands[1]);
                    ASLParameterManager.VR3Handler.MakePartFromFile(Commands[1], readModules);
                    break;
                case "verboseread:":
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "] invoked verbose reading: " + Commands[1]);
                    ASLParameterManager.VR3Handler.MakeFromFile(Commands[1]);
                    SendConfig(ASLParameterManager.VR3Handler);
                    break;
                case "verbosereadpart:":                    
                    List<string> verboseModules = new List<string>();
                    string verboseModuleNames = "";
                    for (int i = 2; i < Commands.Length; i++)
                    {
                        verboseModules.Add(Commands[i]);
                        verboseModuleNames += Commands[i];
                    }
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "] invoked verbose reading the modules: " + verboseModuleNames + " from file: " + Commands[1]);
                    if (Commands[1] == "") // Commands[1] will always be a filepath, but can ake on values "", so checking for that...
                    {
                        ASLParameterManager.VR3Handler.MakePartFromFile(verboseModules);
                    }
                    else
                    {
                        ASLParameterManager.VR3Handler.MakePartFromFile(Commands[1], verboseModules, true);
                    }
                    
                    // Only the requested modules are sent back, and their values are read from the
                    // shared handler after the load above.
                    SendConfig(ASLParameterManager.VR3Handler, verboseModules);
                    break;
                case "diffagainst:":
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "] invoked diffing the current config against: " + Commands[1]);
                    // The lambda captures the Commands array, and the diff and its sends happen on
                    // this thread after ExecuteCommands may already have returned.
                    System.Threading.Thread diffThread = new System.Threading.Thread(() => { DiffAgainst(Commands[1]); });
                    diffThread.Start();
                    break;
                case "diffpartagainst:":
                    List<string> diffModules = new List<string>();
                    string diffModuleNames = "";
                    for(int i = 2; i < Commands.Length; i++)
                    {
                        diffModules.Add(Commands[i]);
                        diffModuleNames += Commands[i];
                    }
                    MainHandler.ASLLogger.Log("ConfigHandler", "Client on thread [" + thread_id + "]  invoked diffing the modules: " + diffModuleNames + " from current config against: " + Commands[1]);
                    System.Threading.Thread diffPartThread = new System.Threading.Thread(() => { DiffAgainst(Commands[1], diffModules); });
                    diffPartThread.Start();
                    break;
                default:
                    break;
            }
            // Runs after every branch, including the default case, and for diff commands it can
            // run before the diff thread has sent anything.
            MainHandler.ASLLogger.Log("ConfigHandler", "Setting Effor Profile");
            ASLConnector.localDevice.iModel.EffortProfile = MainHandler.Effort.PressureProfile;
        }

        /// <summary>
        /// The diff result is a separate VR3ConfigHandler, and all of its modules are sent, not
        /// only the ones named.
        /// </summary>
        private void DiffAgainst(string Config, List<string> ModuleNames)
        {
            VR3ConfigHandler Diff = ASLParameterManager.VR3Handler.DiffPartAgainst(Config, ModuleNames);
            SendConfig(Diff);
        }

        private void DiffAgainst(string Config)
        {
            VR3ConfigHandler Diff = ASLParameterManager.VR3Handler.DiffAgainst(Config);
            SendConfig(Diff);
        }

        /// <summary>
        /// A module "m" with variables a=1 and b=2 goes out as "m\ta\t1\tb\t2\t". A config with no
        /// modules sends only "complete".
        /// </summary>
        public void SendConfig(VR3ConfigHandler Config)
        {
            
            foreach (KeyValuePair<string, ModuleData> module in Config.Modules)
            {
                string datablock = module.Key + "\t";
                foreach(KeyValuePair<string, VariableData> variable in module.Value.Variables)
                {
                    
                    datablock += variable.Key + "\t" + variable.Value.Value + "\t";
                }
                
                OnSend(new DataEventArgs(datablock));
            }
            OnSend(new DataEventArgs("complete"));
        }

        /// <summary>
        /// The full config is sent when the list is null, empty or starts with an empty name.
        /// Otherwise each named module is looked up in ASLParameterManager.VR3Handler, not in
        /// Config, and sent in list order.
        /// </summary>
        public void SendConfig(VR3ConfigHandler Config, List<string> Modules)
        {
            if (Modules == null || Modules.Count == 0 || Modules[0] == "")
            {
                SendConfig(Config);
                return;
            }
            for (int i = 0; i < Modules.Count; i++)
            {
                // Empty entries, such as a trailing empty element copied from the command array,
                // are skipped so they produce no message.
                if (Modules[i] != "")
                {
                    string datablock = Modules[i] + "\t";
                    foreach (KeyValuePair<string, VariableData> variable in ASLParameterManager.VR3Handler.Modules[Modules[i]].Variables)
                    {
                        
                        datablock += variable.Key + "\t" + variable.Value.Value + "\t";
                    }

                    OnSend(new DataEventArgs(datablock));
                }
            }
            // "complete" is sent even when every name was empty and no module message went out.
            OnSend(new DataEventArgs("complete"));
        }
    }
}
