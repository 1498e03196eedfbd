/*
 * Event payloads for the pipe handlers: NumericEventArgs carries one parsed block of rows,
 * DataEventArgs one text message passed to OnSend.
 */
using System.Collections.Generic;

namespace PipeConnector
{
    public class NumericEventArgs : System.EventArgs
    {
        /// <summary>
        /// Maps each channel name to its values, one per row; the dictionary is stored as passed,
        /// not copied.
        /// </summary>
        private readonly Dictionary<string, double[]> _data;
        /// <summary>
        /// Number of rows in the block, which is also the length of each array.
        /// </summary>
        private readonly int _newValues;

        public Dictionary<string, double[]> Data
        {
            get
            {
                return this._data;
            }
        }

        public int NewValues
        {
            get
            {
                return this._newValues;
            }
        }

        public NumericEventArgs(Dictionary<string, double[]> Data, int NewValues)
        {
            this._data = Data;
            this._newValues = NewValues;
        }
    }

    public class DataEventArgs : System.EventArgs
    {
        private readonly string _data;

        public string Data
        {
            get
            {
                return this._data;
            }
        }

        public DataEventArgs(string Data)
        {
            this._data = Data;
        }
    }
}
