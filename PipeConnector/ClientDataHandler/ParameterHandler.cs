using ASLFileHandler;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Handler for parameters specific parameters.
    /// </summary>
    public class ParameterHandler : SpecificHandler
    {        
        /// <summary>
        /// Gives access to the current received modules and thier data.
        /// </summary>
        public Dictionary<string, ModuleData> Modules { get => _modules; }
        /// <summary>
        /// Keyed by module name. Entries are added by Subscribe and removed by Unsubscribe, and a
        /// module is dropped once it has no variables left.
        /// </summary>
        Dictionary<string, ModuleData> _modules = new Dictionary<string, ModuleData>();
        /// <summary>
        /// Batch queue of module, then variable, then value. It is non-null only between BeginSet()
        /// and EndSet().
        /// </summary>
        Dictionary<string, Dictionary<string, string>> to_send_modules;
        bool more_to_set = false;
        /// <summary>
        /// Shared text buffer. When SendNow is false, Subscribe and Unsubscribe leave their text
        /// here for SendSubscription, and the next Subscribe, Unsubscribe or Set overwrites it.
        /// </summary>
        string data_field_string = "";
        static readonly string _header = "Parameter:";
        public override string Header { get => _header ; }        
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ParameterHandler(MainHandler Handler) : base (Handler) { } 
        public ParameterHandler() { }

        /// <summary>
        /// Sends one subscribe line per known module, for example "subscribe Heart HR RR ", so the
        /// server gets every subscription held in Modules.
        /// </summary>
        public void ConnectMainHandler(MainHandler Handler)
        {
            Handler.AssignSpecificHandler(this);
            foreach (var module in Modules)
            {
                data_field_string = "subscribe " + module.Key + " ";
                foreach (var variable in module.Value.Variables)
                {
                    data_field_string += variable.Key + " ";
                }
                // Needs to send data to update the server of subscriptions
                OnSend(new DataEventArgs(data_field_string));
                data_field_string = "";
            }
        }

        static List<ParameterHandler> subscribers = new List<ParameterHandler>();

        /// <summary>
        /// Subscribe to parameters on the server. 
        /// </summary>
        /// <param name="Module">Module of the parameters.</param>
        /// <param name="Variables">Variables to subscribe to.</param>
        /// <param name="SendNow">Send the subscriptions at directly.</param>
        public void Subscribe(string Module, string[] Variables, bool SendNow)
        {
            bool wasSubscribed = false;
            // The module entry is created even when none of the variables turn out to be new.
            if (!Modules.ContainsKey(Module))
            {
                Modules.Add(Module, new ModuleData());
                Modules[Module].Variables = new Dictionary<string, VariableData>();
            }
            data_field_string = "subscribe " + Module + " ";
            foreach (string variable in Variables)
            {
                // Only variables not yet known are appended, so repeating a subscription sends
                // nothing for them.
                if (!Modules[Module].Variables.ContainsKey(variable))
                {
                    data_field_string += variable + " ";
                    // The "default" type marks a variable whose type info has not arrived yet.
                    // GetData reads two extra fields for it.
                    Modules[Module].Variables.Add(variable, new VariableData("default", "", Module, variable));
                    wasSubscribed = true;
                }                
            }
            if (wasSubscribed)
            {
                if (SendNow)
                {
                    OnSend(new DataEventArgs(data_field_string));
                    data_field_string = "";
                }
            }
            else
            {
                // Nothing is new, so the buffer is cleared and SendSubscription will send nothing.
                data_field_string = "";
            }
        }

        /// <summary>
        /// Unsubscribe to parameters on the server.
        /// </summary>
        /// <param name="Module">Module of the parameters.</param>
        /// <param name="Variables">Variables to unsubscribe to.</param>
        /// <param name="SendNow">Send the unsubscriptions at directly.</param>
        public void Unsubscribe(string Module, string[] Variables, bool SendNow)
        {
            bool wasUnsubscribed = false;
            data_field_string = "unsubscribe " + Module + " ";
            foreach (string variable in Variables)
            {
                // Module must already be in Modules, or the indexer throws KeyNotFoundException.
                if (Modules[Module].Variables.ContainsKey(variable))
                {
                    data_field_string += variable + " ";
                    Modules[Module].Variables.Remove(variable);
                    wasUnsubscribed = true;
                }                
            }
            if (wasUnsubscribed)
            {
                // An emptied module is removed, so ConnectMainHandler never sends a subscribe line
                // with no variables.
                if (Modules[Module].Variables.Count == 0)
                {
                    Modules.Remove(Module);
                }
                if (SendNow)
                {
                    OnSend(new DataEventArgs(data_field_string));
                    data_field_string = "";
                }
            }
            else
            {
                data_field_string = "";
            }
        }

        /// <summary>
        /// Set a the values of parameters on the server.
        /// </summary>
        /// <param name="Module">Module of the parameters.</param>
        /// <param name="Variables">Variables to set.</param>
        /// <param name="Values">Corresponging values of the variables.</param>
        public void Set(string Module, string[] Variables, string[] Values)
        {
            // Variables and Values are paired by index, so Values needs at least as many entries.
            // For example {"HR","RR"} with {"80","12"} gives "set Heart HR 80 RR 12 ".
            data_field_string = "set " + Module + " ";
            for (byte i = 0; i < Variables.Length; i++)
            {
                data_field_string += Variables[i] + " " + Values[i] + " ";
            }
            OnSend(new DataEventArgs(data_field_string));
            data_field_string = "";
        }
        
        /// <summary>
        /// Begin to set the values of parameters on the server.
        /// </summary>
        /// <param name="Module">Module of the parameters.</param>
        /// <param name="Variables">Variables to set.</param>
        /// <param name="Values">Corresponging values of the variables.</param>
        public void BeginSet(string Module, string[] Variables, string[] Values)
        {
            // Sent at once and not queued. EndSet closes the batch with "endset".
            data_field_string = "beginset " + Module + " ";
            for (byte i = 0; i < Variables.Length; i++)
            {
                data_field_string += Variables[i] + " " + Values[i] + " ";
            }
            OnSend(new DataEventArgs(data_field_string));
            data_field_string = "";
        }

        /// <summary>
        /// Starts a client-side batch: SendData queues value changes until EndSet instead of
        /// sending each one.
        /// </summary>
        public void BeginSet()
        {
            to_send_modules = new Dictionary<string, Dictionary<string, string>>();
            more_to_set = true;
        }

        /// <summary>
        /// End to set the values of parameters on the server.
        /// </summary>
        public void EndSet()
        {
            // Null means BeginSet() without arguments was not called, so only the closing "endset"
            // goes out.
            if (to_send_modules == null)
            {
                OnSend(new DataEventArgs("endset"));
            }
            else
            {
                // One beginset line per queued module, then a single endset. Clearing the queue
                // makes SendData send immediately again.
                foreach (var module in to_send_modules)
                {
                    string module_set = $"beginset {module.Key} ";
                    foreach (var variable in module.Value)
                    {
                        module_set += $"{variable.Key} {variable.Value} ";
                    }
                    OnSend(new DataEventArgs(module_set));                    
                }
                OnSend(new DataEventArgs("endset"));
                to_send_modules = null;
                more_to_set = false;
            }            
        }

        /// <summary>
        /// Process incomming parameters from the server.
        /// </summary>
        /// <param name="Data">Incomming data.</param>
        public override void GetData(string Data)
        {
            // Fields are tab-separated: the module, then variable/value pairs. A variable still
            // typed "default" is followed by two more fields, type and info. For example
            // "Heart\tHR\t80\tint\tbpm" sets HR's info, then its value to 80.
            string[] splitString = Data.Split('\t');
            string Module = splitString[0];
            string Variable, Value;
            for (byte i = 1; i < splitString.Length - 1; i += 2)
            {
                Variable = splitString[i];
                Value = splitString[i + 1];
                // Unknown modules are logged, while unknown variables of a known module are
                // skipped without a log entry.
                if (Modules.ContainsKey(Module)) // Perhaps there aren't any subscribtions yet. 
                {
                    if (Modules[Module].Variables.ContainsKey(Variable)) // Perhaps there aren't any subscribtions yet.
                    {
                        if (Modules[Module].Variables.ContainsKey(Variable))
                        {
                            if (Modules[Module].Variables[Variable].Type == "default")
                            {
                                string varType = splitString[i + 2];
                                string varInfo = splitString[i + 3];
                                Modules[Module].Variables[Variable].SetInfo(varType, varInfo);
                                // Routes this variable's value changes through SendData to the
                                // server.
                                Modules[Module].Variables[Variable].SendEvent += new EventHandler(SendData);
                                // Skips the type and info fields, so the loop resumes at the next
                                // variable name.
                                i += 2;
                            }
                            Modules[Module].Variables[Variable].SetValue(Value);
                        }
                        else
                        {
                            logger.Log("ParameterHandler", "Received variable not recognized");
                        }
                    }
                }
                else
                {
                    logger.Log("ParameterHandler", "Received module not recognized");
                }
            }
        }

        private void SendData (object sender, EventArgs e)
        {
            // The sender must be a VariableData raised by a variable hooked up in GetData.
            VariableData variableData = sender as VariableData;
            if (more_to_set)
            {
                if(!to_send_modules.ContainsKey(variableData.Module))
                {
                    to_send_modules.Add(variableData.Module, new Dictionary<string,string>());
                }
                // A variable changed again within the batch keeps its latest value.
                to_send_modules[variableData.Module][variableData.Variable] = variableData.Value;
            }
            else
            {
                OnSend(new DataEventArgs($"set {variableData.Module} {variableData.Variable} {variableData.Value}"));
            }            
        }

        /// <summary>
        /// Sends the text a Subscribe or Unsubscribe with SendNow false left behind. Only the most
        /// recent call's text is kept.
        /// </summary>
        public void SendSubscription()
        {
            if (data_field_string != "")
            {
                OnSend(new DataEventArgs(data_field_string));
                data_field_string = "";
            }            
        }
    }
}
