using System;
using System.IO;

namespace PipeConnector
{
    /// <summary>
    /// Shared read and write loop for both pipe ends; subclasses supply the streams, Close and
    /// Kill.
    /// </summary>
    public abstract class Pipe {

        protected StreamString in_stream;
        protected StreamString out_stream;

        /// <summary>
        /// Set by Close and Kill; ends the ReadData loop after its current read and stops SendData.
        /// </summary>
        protected bool closing = false;

        public abstract event NewDataEventHandler NewDataEvent;
        protected abstract void OnNewData(NewDataEventArgs e);

        public abstract void Close();
        
        public abstract void Kill();
        
        public void ReadData() {
            while (!closing) {
                string data = null;
                try {
                    data = in_stream.ReadString();
                    OnNewData(new NewDataEventArgs(data));
                } catch (Exception e) when (data == null && (e is OverflowException || e is EndOfStreamException)) {
                    // A closed pipe reads a negative length, or ends inside a message: the connection is lost.
                    // An exception from a handler, after a whole message was read, leaves it open.
                    Kill();
                } catch (Exception) {

                }
            }
        }

        public void SendData(string Data) {
            try {
                if (out_stream != null && !closing) {

                    out_stream.WriteString(Data);
                }
            } catch (IOException) {
                // A failed write counts as a lost connection.
                Kill();
            }
        }

    }
}
