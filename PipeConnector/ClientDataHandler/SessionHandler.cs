using System;
using System.Linq;
using System.ComponentModel;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Handler for session specific nessages.
    /// </summary>
    public class SessionHandler : SpecificHandler, INotifyPropertyChanged
    {
        public event EventHandler NewData;
        void OnNewData(EventArgs e)
        {
            NewData?.Invoke(this, e);
        }

        /// <summary>
        /// Change that should apply to all DataArea classes when a waveform selection was received
        /// </summary>
        public event EventHandler WaveformSelectionChanged;
        void OnWaveformSelectionChanged(EventArgs e)
        {
            WaveformSelectionChanged?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        
        /// <summary>
        /// These numbers are the state bytes the server sends, and also the indices into
        /// StateStrings. Connection compares by this order.
        /// </summary>
        public enum StateEnum : byte
        {
            UNCONNECTED = 0, //********* Should NOT be changed ************
            CONNECTING = 1, //********* Should NOT be changed ************
            CONNECTED = 2, //********* Should NOT be changed ************
            INITIALIZESIMULATION = 3, //********* Should NOT be changed ************
            SIMULATIONSTARTED = 4, //********* Should NOT be changed ************
            SIMULATING = 5, //********* Should NOT be changed ************
            PAUSED = 6, //********* Should NOT be changed ************
            STOPSIMULATING = 7, //********* Should NOT be changed ************
            DISCONNECTING = 8, //********* Should NOT be changed ************
            WAITING = 9 //********* Should NOT be changed ************
        }

        /// <summary>
        /// Indexed by the state byte, so it needs one entry for each of the ten StateEnum values.
        /// </summary>
        private string [] StateStrings = {    "Unconnected",
                                        "Connecting",
                                        "Connected",
                                        "Starting",
                                        "Started",
                                        "Simulating",
                                        "Paused",
                                        "Stopping",
                                        "Disconnecting",
                                        "Waiting"
                                        };

        private byte _state = (byte)StateEnum.UNCONNECTED;
        /// <summary>
        /// Simulator state.
        /// </summary>
        public string StateString
        {
            get
            {
                // A received state of 10 or more throws IndexOutOfRangeException here.
                return StateStrings[_state];
            }
        }

        public byte State { get => _state; }

        /// <summary>
        /// Returns true if simulator is connecting or connected.
        /// </summary>
        public bool Connection
        {
            get
            {
                // Every state from CONNECTING upward counts, including DISCONNECTING and WAITING.
                return State >= (byte)StateEnum.CONNECTING;
            }            
        }
        
        string _device = "Default";
        /// <summary>
        /// Simulator device type.
        /// </summary>
        public string Device { get { return _device; } }

        static readonly string _header = "Session:";
        public override string Header { get => _header; }

        bool _showAllWaveforms;
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SessionHandler(MainHandler Handler) : base (Handler) { }
        public SessionHandler() { }

        /// <summary>
        /// Send announcement message to simulator.
        /// </summary>
        public void Announce()
        {
            OnSend(new DataEventArgs("announcement"));
        }
        
        /// <summary>
        /// Ask simulator.
        /// </summary>
        public void GetDevice()
        {
            OnSend(new DataEventArgs("getdevice"));
        }

        /// <summary>
        /// Establish connection to simulator.
        /// </summary>
        public void Connect()
        {
            OnSend(new DataEventArgs("connect"));
            // Notifies right after sending. The value itself changes only when the server's state
            // arrives in GetData.
            OnPropertyChanged(new PropertyChangedEventArgs("Connection"));
        }

        public void updateFirmware()
        {
            OnSend(new DataEventArgs("updateFirmware"));
            OnPropertyChanged(new PropertyChangedEventArgs("Connection"));
        }
        
        /// <summary>
        /// Initialize and start simulation.
        /// </summary>
        public void Simulate()
        {
            OnSend(new DataEventArgs("simulate"));
        }
        
        /// <summary>
        /// Pause simulation.
        /// </summary>
        public void PauseSimulation()
        {
            OnSend(new DataEventArgs("pausesimulation"));
        }
        
        /// <summary>
        /// End simulation.
        /// </summary>
        public void EndSimulation()
        {
            OnSend(new DataEventArgs("endsimulation"));
        }

        /// <summary>
        /// End connection to simulator.
        /// </summary>
        public void Disonnect()
        {
            OnSend(new DataEventArgs("disconnect"));
            OnPropertyChanged(new PropertyChangedEventArgs("Connection"));
        }

        public void updateConversion(string newCondition)
        {
            // The tab separates command and argument, the same separator GetData splits on.
            OnSend(new DataEventArgs("updateConversion\t" + newCondition));
        }

        public void updateManikinPresent(string manikinPresent)
        {
            OnSend(new DataEventArgs("updateManikinPresent\t" + manikinPresent));
        }

        public void updateShowAllWaveforms(string showAllWaveforms)
        {
            OnSend(new DataEventArgs("updateShowAllWaveforms\t" + showAllWaveforms));
            // The message is sent before conversion. Convert.ToBoolean accepts "true" or "false"
            // in any case and throws FormatException on other text.
            _showAllWaveforms = Convert.ToBoolean(showAllWaveforms);
            OnPropertyChanged(new PropertyChangedEventArgs("ShowAllWaveforms"));
        }

        /// <summary>
        /// Subscribe a waveformtype for both clients
        /// </summary>
        public void SubscribeWaveformType()
        {
            OnSend(new DataEventArgs("subscribeWaveformToggle"));
        }

        /// <summary>
        /// Return the current values that should apply to both clients.
        /// </summary>
        public void GetWaveformOption()
        {
            OnSend(new DataEventArgs("getWaveformToggle"));
        }

        public bool ShowAllWaveforms { get => _showAllWaveforms;
            set
            {
                _showAllWaveforms = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ShowAllWaveforms"));
            }
        }
        
        /// <summary>
        /// Process incomming session data from the server.
        /// </summary>
        /// <param name="Data">Incomming data</param>
        public override void GetData(string Data)
        {
            // Three forms: "ShowAllWaveforms\t<bool>"; device and state with more than two fields;
            // or the state alone. "X\t2\t" splits into three fields, giving device X and state 2,
            // which is CONNECTED. "X\t2" falls into the state-only branch.
            string[] splitString = Data.Split('\t');
            if(splitString[0] == "ShowAllWaveforms")
            {
                _showAllWaveforms = Convert.ToBoolean(splitString[1]);
                OnPropertyChanged(new PropertyChangedEventArgs("ShowAllWaveforms"));
            }
            else
            {
                if (splitString.Length > 2)
                {
                    _device = splitString[0];
                    OnPropertyChanged(new PropertyChangedEventArgs("Device"));

                    // Convert.ToByte throws FormatException on non-numeric text and
                    // OverflowException above 255.
                    _state = Convert.ToByte(splitString[1]);
                    OnPropertyChanged(new PropertyChangedEventArgs("State"));
                    OnPropertyChanged(new PropertyChangedEventArgs("StateString"));
                    OnPropertyChanged(new PropertyChangedEventArgs("Connection"));
                }
                else
                {
                    _state = Convert.ToByte(splitString[0]);
                    OnPropertyChanged(new PropertyChangedEventArgs("State"));
                    OnPropertyChanged(new PropertyChangedEventArgs("StateString"));
                    OnPropertyChanged(new PropertyChangedEventArgs("Connection"));
                }
            }
            // Raised after every message, including waveform toggles.
            OnNewData(EventArgs.Empty);
        }
    }
}
