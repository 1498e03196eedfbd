/*
 * Tracks the manikin type and connection state reported over the pipe and exposes them as
 * properties that raise PropertyChanged. Requests go out as plain text through OnSend: connect
 * with the configured server name, subscribe to the type, or disconnect. Replies come back through
 * GetData as tab-separated "tag" and "value" lines. GetData updates the matching backing field and
 * raises PropertyChanged for each property that reads it. It then raises NewData for every
 * message, including ones it ignores.
 */
using LaerdalSimulatorAPI;
using System;
using System.ComponentModel;

namespace PipeConnector.ClientDataHandler
{
    public class LaerdalHandler : SpecificHandler, INotifyPropertyChanged {

        public event EventHandler NewData;
        private void OnNewData(EventArgs e) {
            if (NewData != null) {
                NewData(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(PropertyChangedEventArgs e) {
            if (PropertyChanged != null) {
                PropertyChanged(this, e);
            }
        }

        public enum ManikinStateEnum : byte {
            UNCONNECTED     = 0,
            CONNECTING      = 1,
            CONNECTED       = 2,
            PAUSED          = 3,
            DISCONNECTING   = 4,
            WAITING         = 5
        }

        private IManikin manikin = Tools.CreateManikin(null, null);
        private ManikinNameEnum _manikinType = (ManikinNameEnum)33;
        public ManikinNameEnum ManikinType {
            get {
                return _manikinType;
            }
        }
        /// <summary>
        /// Indexed by the state byte in ManikinStateEnum order; a reported state above 5 makes
        /// ManikinStateString throw IndexOutOfRangeException.
        /// </summary>
        private string[] ManikinStateStrings = new string[] { "Unconnected", "Connecting", "Connected", "Paused", "Disconnecting", "Waiting" };
        private byte _manikinstate = (byte)ManikinStateEnum.UNCONNECTED;
        public string ManikinStateString {
            get {
                return ManikinStateStrings[_manikinstate];
            }
        }
        public byte ManikinState {
            get {
                return _manikinstate;
            }
        }
        private string _manikinName = "";
        public string ManikinName {
            get {
                return _manikinName;
            }
        }

        private static readonly string _header = "Laerdal:";
        public override string Header {
            get {
                return _header;
            }
        }

        public void InvokeConnection() {
            // The server name comes from an application parameter of the manikin API, so the text
            // sent is "connect: " followed by that value.
            IParameterAppValue<string> paramName = manikin.GetParameterAppValue<string>("SAPS_ManikinServerName");
            OnSend(new DataEventArgs("connect: " + paramName.Value));
        }

        public void SubscribeType() {
            OnSend(new DataEventArgs("subscribetype:"));
        }

        public void Disconnect() {
            OnSend(new DataEventArgs("disconnect:"));
        }

        public override void GetData(string Data) {
            // Field 0 is the tag and field 1 the value; a known tag with no tab after it throws
            // when splittedEntry[1] is read.
            string[] splittedEntry = Data.Split('\t');

            if (splittedEntry[0] == "ManikinType:") {
                // Enum.Parse accepts a member name or a number, and throws ArgumentException for
                // an unknown name.
                _manikinType = (ManikinNameEnum)Enum.Parse(typeof(ManikinNameEnum), splittedEntry[1]);

                OnPropertyChanged(new PropertyChangedEventArgs("ManikinType"));
            } else if (splittedEntry[0] == "ManikinState:") {
                // Convert.ToByte throws for text that is not a number from 0 to 255; ManikinState
                // and ManikinStateString both read this byte, so both are announced.
                _manikinstate = Convert.ToByte(splittedEntry[1]);

                OnPropertyChanged(new PropertyChangedEventArgs("ManikinState"));
                OnPropertyChanged(new PropertyChangedEventArgs("ManikinStateString"));
            } else {
                // ignore
            }

            OnNewData(EventArgs.Empty);
        }

    }
}
