/*
 * Turns a client's breath-by-breath command list into per-client signal selections and forwards
 * matching data to that client. ExecuteCommands maps each known signal name to a
 * BreathByBreathEnum value and toggles it through HandleBreathByBreathEntry. That method keeps the
 * local subscriptions list and the shared DataHandler.BreathByBreathData registry, keyed by
 * thread_id, in step. After the toggles, the handler attaches to NewBreathByBreathdataEvent while
 * the list is non-empty and detaches once it is empty. Each event is reordered for this client and
 * sent, and CloseAction, hooked in the constructor, detaches and clears the thread's registry
 * entries.
 */
using ASLFileHandler;
using PipeConnector;
using PipeConnector.ClientDataHandler;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ASLConnector.CommandHandler
{
    public class BreathByBreathHandler : SpecificCommandHandler
    {
        private static readonly string _header = "BreathByBreath:";
        /// <summary>
        /// Guards against attaching SendBreathByBreathData twice, since a second += would make
        /// every event send the same data twice.
        /// </summary>
        private bool breathbybreath_subscription;
        /// <summary>
        /// Key under which this client's selections are stored in the shared registry and looked up
        /// again when data is sent.
        /// </summary>
        private int thread_id;
        /// <summary>
        /// Signals this client currently has selected, mirroring what was added for thread_id in
        /// DataHandler.BreathByBreathData.
        /// </summary>
        List<ushort> subscriptions;

        public override string Header
        {
            get { return _header; }
        }

        public BreathByBreathHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
            // Hooked here so the shared registry and event are cleaned up when the client closes,
            // even if no command ever arrived.
            Handler.CloseEvent += new EventHandler(CloseAction);
            subscriptions = new List<ushort>();
        }

        public override void ExecuteCommands(string[] Commands)
        {
            bool change = false;
            string signals = "";
            // Each name toggles, so ["PIF","PEF","PIF"] leaves only PEF selected because the
            // second PIF removes what the first added. Empty strings are skipped, and unknown
            // names appear in the log text but change nothing and leave change false.
            for (byte i = 0; i < Commands.Length; i++)
            {
                MainHandler.ASLLogger.Log("BBBHANDLER", "Command: " + Commands[i], null);
                if (Commands[i] != "")
                {
                    signals += Commands[i] + ", ";
                    switch (Commands[i])
                    {
                        case "PIF":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PIF);
                            change = true;
                            break;
                        case "PEF":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PEF);
                            change = true;
                            break;
                        case "TidalVolume":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.TIDALVOLUME);
                            change = true;
                            break;
                        case "PEEP":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PEEP);
                            change = true;
                            break;
                        case "PIP":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PIP);
                            change = true;
                            break;
                        case "PEP":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PEP);
                            change = true;
                            break;
                        case "BreathRate":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.BREATHRATE);
                            change = true;
                            break;
                        case "IToERatio":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.ITOERATIO);
                            change = true;
                            break;
                        case "BreathNumber":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.BREATHNUMBER);
                            change = true;
                            break;
                        case "PPLAT":
                            HandleBreathByBreathEntry((ushort)Settings.BreathByBreathEnum.PPLAT);
                            change = true;
                            break;
                    }
                }
            }
            MainHandler.ASLLogger.Log("BreathByBreathHandler", "Client on thread [" + thread_id + "] subscribed/unsubscribed to/from signal: " + signals);
            if (change)
            {
                if (subscriptions.Count > 0) // this client's own values, not those of other clients
                {
                    if (!breathbybreath_subscription)
                    {
                        DataHandler.NewBreathByBreathdataEvent += new NewBreathByBreathDataEventHandler(SendBreathByBreathData);
                        breathbybreath_subscription = true;
                    }
                }
                else
                {

                    // Removing a newly built delegate works because delegate equality compares
                    // target and method; removing one that was never added does nothing.
                    DataHandler.NewBreathByBreathdataEvent -= new NewBreathByBreathDataEventHandler(SendBreathByBreathData);
                    breathbybreath_subscription = false;
                }
            }
        }

        /// <summary>
        /// Adds the value to both the local list and the registry if absent, otherwise removes it
        /// from both, so the two never diverge.
        /// </summary>
        private void HandleBreathByBreathEntry(ushort VariableNumber)
        {
            if (!subscriptions.Contains(VariableNumber))
            {
                subscriptions.Add(VariableNumber);
                DataHandler.BreathByBreathData.Addvalue(VariableNumber, thread_id);
            }
            else
            {
                subscriptions.Remove(VariableNumber);
                DataHandler.BreathByBreathData.RemoveValue(VariableNumber, thread_id);
            }
        }

        private bool DataToSend(bool[] values)
        {
            foreach (bool value in values)
            {
                if (value)
                {
                    return true;
                }
            }
            return false;
        }

        private void SendBreathByBreathData(object sender, NewBreathByBreathDataEventArgs e)
        {
            // Gets this client's order for its selected signals, and ReorganizeData builds the
            // outgoing payload from the event's array in that order.
            byte[] Order = DataHandler.BreathByBreathData.ReturnOrder(thread_id, true);


            OnSend(new DataEventArgs(DataHandler.ReorganizeData(e.DataArray, Order)));
        }

        private void CloseAction(object sender, EventArgs e)
        {
            // Detaches first so no later event sends to a closing client, then drops every entry
            // this thread holds in the registry.
            DataHandler.NewBreathByBreathdataEvent -= new NewBreathByBreathDataEventHandler(SendBreathByBreathData);
            DataHandler.BreathByBreathData.RemoveAll(thread_id);
        }
    }
}
