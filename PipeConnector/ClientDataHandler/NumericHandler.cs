/*
 * Base for handlers that stream rows of numeric channels. The subscribed channel names are kept in
 * _position, whose order is the column order of each received row. DataFields replaces that list
 * outright, while Subscribe toggles names in it; both send the names space-separated through
 * OnSend. GetData turns a block of newline-separated, tab-separated rows into one array per
 * channel and raises NewDataEvent with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PipeConnector.ClientDataHandler
{
    public abstract class NumericHandler : SpecificHandler {
        
        private string[] _dataFields;
        private List<string> _position = new List<string>();

        public event NumericEventHandler NewDataEvent;
        private void OnNewData(NumericEventArgs e) {
            if (NewDataEvent != null)
                NewDataEvent(this, e);
        }

        public string[] DataFields {
            get {
                return _dataFields;
            }
            set {
                // Replaces the order with exactly the given names; the message is each name plus a
                // space, e.g. {"A","B"} sends "A B ".
                _position = new List<string>();
                _dataFields = value;
                string msg = "";
                foreach (string s in _dataFields) {
                    msg += s + " ";
                    _position.Add(s);
                }
                OnSend(new DataEventArgs(msg));
            }
        }

        public NumericHandler(MainHandler Handler) : base(Handler) { }

        /// <summary>
        /// Example: with _position [A, B], Subscribe({"B","C"}) sends "B C " and leaves _position
        /// as [A, C], while DataFields holds only {"B","C"}.
        /// </summary>
        public void Subscribe(string[] DataFields) {
            _dataFields = DataFields;
            string msg = "";
            foreach (string s in _dataFields) {
                msg += s + " ";
                // The server turns a channel sent again off, and keeps the others' order.
                if (!_position.Remove(s)) _position.Add(s);
            }
            OnSend(new DataEventArgs(msg));
        }

        public byte GetPosition(string Value) {
            // IndexOf gives -1 for an unsubscribed name, which the byte cast turns into 255.
            return (byte)_position.IndexOf(Value);
        }

        public override void GetData(string Data) {
            // Example: "1.5\t2\n3\t4\n" with _position [A, B] splits into three pieces, two rows,
            // A = [1.5, 3], B = [2, 4] and NewValues 2; an empty string gives zero-length arrays.
            string[] splittedEntry = Data.Split('\n');
            Dictionary<string, double[]> ASLData = new Dictionary<string, double[]>();

            string[] splittedLine = splittedEntry[0].Split('\t');

            for (int i = 0; i < _position.Count; i++) {
                // A name set twice through DataFields makes Add throw ArgumentException.
                ASLData.Add(_position[i], new double[splittedEntry.Length - 1]);
            }

            // last emptyline doesn't count
            for (int j = 0; j < splittedEntry.Length - 1; j++) {
                splittedLine = splittedEntry[j].Split('\t');

                // A row with fewer fields than subscribed channels throws
                // IndexOutOfRangeException.
                for (int i = 0; i < _position.Count; i++) {
                    if (splittedLine[i].Contains(",")) { // For spanish local based systems
                        // In es-ES the comma is the decimal separator, so "1,5" reads as 1.5.
                        ASLData[_position[i]][j] = Convert.ToDouble(splittedLine[i], CultureInfo.GetCultureInfo("es-ES"));
                    } else {
                        ASLData[_position[i]][j] = Convert.ToDouble(splittedLine[i], CultureInfo.InvariantCulture);
                    }
                }
            }
            NumericEventArgs args = new NumericEventArgs(ASLData, (splittedEntry.Length - 1));

            OnNewData(args);
        }
    }
}
