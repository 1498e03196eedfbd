using System;
using System.IO;

namespace PipeConnector
{
    public abstract class Pipe {

        protected StreamString in_stream;
        protected StreamString out_stream;

        protected bool closing = false;

        public abstract event NewDataEventHandler NewDataEvent;
        protected abstract void OnNewData(NewDataEventArgs e);

        public abstract void Close();
        
        public abstract void Kill();
        
        public void ReadData() {
            while (!closing) {
                try {
                    string data = in_stream.ReadString();
                    OnNewData(new NewDataEventArgs(data));
                } catch (OverflowException) {
                    // A closed pipe reads a negative length: the connection is lost.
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
                Kill();
            }
        }

    }
}
