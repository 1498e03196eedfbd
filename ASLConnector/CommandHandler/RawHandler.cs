/*
 * Selects which raw measurement channels a client receives and streams them while any are
 * selected. ExecuteCommands flips one flag per recognised name in raw_values, then attaches
 * SendRawData to DataHandler.NewRawDataEvent when at least one flag is set, or detaches it when
 * none are. SendRawData reads the same flags on every event to filter each data array before
 * handing it to OnSend. The handler's CloseEvent detaches the stream when the client goes away.
 */
using System;

namespace ASLConnector.CommandHandler
{
    /// <summary>
    /// Handles "Raw:" commands by toggling signal flags that select which raw measurement channels
    /// are streamed to this client.
    /// </summary>
    public class RawHandler : SpecificCommandHandler
    {
        /// <summary>
        /// One flag per channel position; index 10 has no command here and so stays false.
        /// </summary>
        bool[] raw_values = new bool[Settings.RawValues];
        /// <summary>
        /// Records whether SendRawData is currently attached, so repeated commands never add it
        /// twice; a second attachment would make each sample reach the client twice.
        /// </summary>
        bool raw_subscription = false;
        const string _header = "Raw:";
        /// <summary>
        /// Used only to tag log messages with the client's thread.
        /// </summary>
        private readonly int thread_id;

        public override string Header
        {
            get { return _header; }
        }

        public RawHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
            // Unsubscribes on close so the raw-data event no longer calls into a closed client.
            Handler.CloseEvent += CloseAction;
        }

        /// <summary>
        /// Each non-empty entry is a signal name. For example, ["Time", "", "Time"] flips TIME
        /// twice, leaving it as it was, yet still sets change and so re-checks the subscription.
        /// </summary>
        public override void ExecuteCommands(string[] Commands)
        {
            bool change = false;
            // Builds a log-only list of every non-empty name received, recognised or not, each
            // followed by ", ".
            string signals = "";
            for (int i = 0; i < Commands.Length; i++)
            {
                if (Commands[i] != "")
                {
                    MainHandler.ASLLogger.Log("Raw X", "Command data received - " + Commands[i], null, false);
                    signals += Commands[i] + ", ";
                    switch (Commands[i])
                    {
                        case "Time":
                            // Each name flips its flag, so sending the same name twice turns that
                            // signal off again.
                            raw_values[(int)Settings.RawEnum.TIME] = !raw_values[(int)Settings.RawEnum.TIME];
                            change = true;
                            break;
                        case "AirwayPressure":
                            raw_values[(int)Settings.RawEnum.AIRWAYPRESSURE] = !raw_values[(int)Settings.RawEnum.AIRWAYPRESSURE];
                            change = true;
                            break;
                        case "MusclePressure":
                            raw_values[(int)Settings.RawEnum.MUSCLEPRESSURE] = !raw_values[(int)Settings.RawEnum.MUSCLEPRESSURE];
                            change = true;
                            break;
                        case "TrachealPressure":
                            raw_values[(int)Settings.RawEnum.TRACHEALPRESSURE] = !raw_values[(int)Settings.RawEnum.TRACHEALPRESSURE];
                            change = true;
                            break;
                        case "Chamber1Volume":
                            raw_values[(int)Settings.RawEnum.CHAMBER1VOLUME] = !raw_values[(int)Settings.RawEnum.CHAMBER1VOLUME];
                            change = true;
                            break;
                        case "Chamber2Volume":
                            raw_values[(int)Settings.RawEnum.CHAMBER2VOLUME] = !raw_values[(int)Settings.RawEnum.CHAMBER2VOLUME];
                            change = true;
                            break;
                        case "TotalVolume":
                            raw_values[(int)Settings.RawEnum.TOTALVOLUME] = !raw_values[(int)Settings.RawEnum.TOTALVOLUME];
                            change = true;
                            break;
                        case "Chamber1Pressure":
                            raw_values[(int)Settings.RawEnum.CHAMBER1PRESSURE] = !raw_values[(int)Settings.RawEnum.CHAMBER1PRESSURE];
                            change = true;
                            break;
                        case "Chamber2Pressure":
                            raw_values[(int)Settings.RawEnum.CHAMBER2PRESSURE] = !raw_values[(int)Settings.RawEnum.CHAMBER2PRESSURE];
                            change = true;
                            break;
                        case "BreathFileNumber":
                            raw_values[(int)Settings.RawEnum.BREATHFILENUMBER] = !raw_values[(int)Settings.RawEnum.BREATHFILENUMBER];
                            change = true;
                            break;
                        case "Aux1":
                            raw_values[(int)Settings.RawEnum.AUX1] = !raw_values[(int)Settings.RawEnum.AUX1];
                            change = true;
                            break;
                        case "Aux2":
                            raw_values[(int)Settings.RawEnum.AUX2] = !raw_values[(int)Settings.RawEnum.AUX2];
                            change = true;
                            break;
                        case "OxygenSensor":
                            raw_values[(int)Settings.RawEnum.OXYGENSENSOR] = !raw_values[(int)Settings.RawEnum.OXYGENSENSOR];
                            change = true;
                            break;
                        // Unrecognised names change no flag and do not set change, so a command
                        // made only of them leaves the subscription as it is.
                        default:
                            break;
                    }
                }
            }

            // Written for every call, even when no name was recognised or the list was empty.
            MainHandler.ASLLogger.Log("RawHandler", "Client on thread [" + thread_id.ToString() + "] subscribed/unsubscribed to/from signal: " + signals, null, false);

            // For example, with only TIME on, a further "Time" clears the last flag, so DataToSend
            // returns false and the stream is detached below.
            if (change)
            {
                if (DataToSend(raw_values))
                {
                    // The raw-data handler is added only once, even when more signals are switched
                    // on later.
                    if (!raw_subscription)
                    {
                        DataHandler.NewRawDataEvent += SendRawData;
                        raw_subscription = true;
                    }  
                }
                else
                {
                    // When no signal is selected the stream is detached, which stops all raw
                    // output to this client.
                    DataHandler.NewRawDataEvent -= SendRawData;
                    // Reset so that the next command that sets a flag attaches the handler again.
                    raw_subscription = false;
                }  
                change = false;
            }
        }

        /// <summary>
        /// Returns true at the first set flag; an array of all false, or an empty one, gives false.
        /// </summary>
        private bool DataToSend(bool[] values)
        {
            foreach (bool b in values)
                if(b)
                    return true;
            return false;
        }

        /// <summary>
        /// The flags are read at send time, so a toggle that leaves other signals on takes effect
        /// on the next event without re-subscribing.
        /// </summary>
        private void SendRawData(object? sender, NewContinuousDataEventArgs e)
        {
            // Only the channels whose flags are set are included in what is sent.
            OnSend(new PipeConnector.DataEventArgs(DataHandler.ReorganizeData(e.DataArray, raw_values)));
        }

        /// <summary>
        /// Runs on the handler's CloseEvent and detaches SendRawData whatever the flags currently
        /// hold.
        /// </summary>
        private void CloseAction(object? sender, EventArgs e)
        {
            DataHandler.NewRawDataEvent -= SendRawData;
        }
    }
}
