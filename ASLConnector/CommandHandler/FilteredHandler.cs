/*
 * Turns a client's filtered-signal command list into per-client channel selections and streams
 * matching filtered data to that client. ExecuteCommands maps each known channel name to a
 * FilteredEnum value and toggles it through HandleFilteredEntry, which updates the local
 * subscriptions list and the shared DataHandler.FilterData registry under thread_id together. When
 * a toggle happened, the handler attaches to NewFilteredDataEvent while any channel is selected
 * and detaches when none is. SendFilteredData reorders each event's array for this client and
 * sends it, logging instead of rethrowing any error. CloseAction, registered on the main handler's
 * close event, detaches and removes the thread's entries.
 */
using ASLFileHandler;
using PipeConnector;
using PipeConnector.ClientDataHandler;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ASLConnector.CommandHandler
{
    public class FilteredHandler : SpecificCommandHandler
    {
        private static readonly string _header = "Filtered:";
        /// <summary>
        /// Keeps SendFilteredData from being attached more than once, since each extra attachment
        /// would duplicate every outgoing packet.
        /// </summary>
        private bool filtered_subscription;
        /// <summary>
        /// Key used both to register channels in DataHandler.FilterData and to fetch this client's
        /// order when data arrives.
        /// </summary>
        private int thread_id;
        /// <summary>
        /// Channels this client has selected, kept in step with the FilterData registry by
        /// HandleFilteredEntry.
        /// </summary>
        List<ushort> subscriptions;

        public override string Header
        {
            get { return _header; }
        }

        public FilteredHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
            // Registered at construction so cleanup runs on close regardless of whether any
            // command was executed.
            Handler.CloseEvent += new EventHandler(CloseAction);
            subscriptions = new List<ushort>();
        }

        public override void ExecuteCommands(string[] Commands)
        {
            bool change = false;
            string signals = "";
            // Names toggle, so ["Time","Aux1","Time"] ends with only Aux1 selected. Empty strings
            // are ignored, and unrecognised names are logged but leave change false.
            for (byte i = 0; i < Commands.Length; i++)
            {
                if (Commands[i] != "")
                {
                    signals += Commands[i] + ", ";
                    switch (Commands[i])
                    {
                        case "Time":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.TIME);                            
                            change = true;
                            break;
                        case "AirwayPressure":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.AIRWAYPRESSURE);                            
                            change = true;
                            break;
                        case "MusclePressure":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.MUSCLEPRESSURE);
                            change = true;
                            break;
                        case "TrachealPressure":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.TRACHEALPRESSURE);
                            change = true;
                            break;
                        case "Chamber1Volume":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER1VOLUME);
                            change = true;
                            break;
                        case "Chamber2Volume":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER2VOLUME);
                            change = true;
                            break;
                        case "TotalVolume":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.TOTALVOLUME);
                            change = true;
                            break;
                        case "Chamber1Pressure":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER1PRESSURE);
                            change = true;
                            break;
                        case "Chamber2Pressure":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER2PRESSURE);
                            change = true;
                            break;
                        case "BreathFileNumber":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.BREATHFILENUMBER);
                            change = true;
                            break;
                        case "Aux1":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.AUX1);
                            change = true;
                            break;
                        case "Aux2":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.AUX2);
                            change = true;
                            break;
                        case "OxygenSensor":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.OXYGENSENSOR);
                            change = true;
                            break;
                        case "Chamber1Flow":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER1FLOW);
                            change = true;
                            break;
                        case "Chamber2Flow":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.CHAMBER2FLOW);
                            change = true;
                            break;
                        case "TotalFlow":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.TOTALFLOW);
                            change = true;
                            break;
                        case "TidalVolume":
                            HandleFilteredEntry((ushort)Settings.FilteredEnum.TIDALVOLUME);
                            change = true;
                            break;
                    }
                }
            }
            MainHandler.ASLLogger.Log("FilteredHandler", "Client on thread [" + thread_id + "] subscribed/unsubscribed to/from signal: " + signals);
            if (change)
            {
                MainHandler.ASLLogger.Log("FilteredHandlerX", "Filtered change found.");
                if (subscriptions.Count > 0) // this client's own channels: others may keep the filter running
                {
                    // DataToSend is evaluated here only for the log message and does not decide
                    // whether the handler attaches.
                    MainHandler.ASLLogger.Log("FilteredHandlerX", $"DataToSend was {DataToSend(DataHandler.FilterData.ToProcess)}...");
                    if (!filtered_subscription)
                    {
                        DataHandler.NewFilteredDataEvent += new NewContinuousDataEventHandler(SendFilteredData);
                        filtered_subscription = true;
                    }
                }
                else
                {
                    // Detaching with a new delegate instance matches the attached one by target
                    // and method; if nothing was attached it has no effect.
                    DataHandler.NewFilteredDataEvent -= new NewContinuousDataEventHandler(SendFilteredData);
                    filtered_subscription = false;
                }
            }
        }

        /// <summary>
        /// Adds the channel to the local list and the registry when absent, otherwise removes it
        /// from both, keeping the two consistent.
        /// </summary>
        private void HandleFilteredEntry(ushort VariableNumber)
        {
            if (!subscriptions.Contains(VariableNumber))
            {
                subscriptions.Add(VariableNumber);
                DataHandler.FilterData.Addvalue(VariableNumber, thread_id);
            }
            else
            {
                subscriptions.Remove(VariableNumber);
                DataHandler.FilterData.RemoveValue(VariableNumber, thread_id);
            }
        }

        /// <summary>
        /// Returns true at the first set flag and false for an empty or all-false array, so [false,
        /// true, false] returns true on its second element.
        /// </summary>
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

        private void SendFilteredData(object sender, NewContinuousDataEventArgs e)
        {
            // Errors from fetching the order, reorganising or sending are logged and swallowed
            // here, so they do not propagate into the code that raised the filtered-data event.
            try
            {
                byte[] Order = DataHandler.FilterData.ReturnOrder(thread_id, true);
                OnSend(new DataEventArgs(DataHandler.ReorganizeData(e.DataArray, false, Order)));
            }
            catch(Exception ex)
            {
                // Falls back to "No Stack" when the exception carries no stack trace, so the log
                // line is always complete.
                MainHandler.ASLLogger.Log("DEBUG TEST", $"An error occurred somewhere in SendFilteredData - {ex.Message}\n\n{ex.StackTrace ?? "No Stack"}.");
            }
            
        }

        private void CloseAction(object sender, EventArgs e)
        {
            // Detaches before clearing so no event reads this thread's entries after they are
            // removed.
            DataHandler.NewFilteredDataEvent -= new NewContinuousDataEventHandler(SendFilteredData);
            DataHandler.FilterData.RemoveAll(thread_id);
        }
    }
}
