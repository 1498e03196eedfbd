/*
 * Routes traffic between one Pipe and the handlers registered by their Header string. For incoming
 * data, everything up to the first newline is the header, and DataSwitcher passes the rest to the
 * matching handler. For example, "Config:\nLung\tR\t5" reaches the handler registered as "Config:"
 * as "Lung\tR\t5". Outgoing sends from a handler are prefixed the same way before going to the
 * pipe.
 */
using ASLFileHandler;
using System;
using System.Collections.Generic;

namespace PipeConnector.ClientDataHandler
{
    public class MainHandler {

        private Dictionary<string, SpecificHandler> subscribers = new Dictionary<string, SpecificHandler>();
        private Pipe data_pipe;
        private Logger logger = new Logger(null, false);


        public event EventHandler CloseEvent;
        private void OnClose(EventArgs e) {
            if (CloseEvent != null) {
                CloseEvent(this, e);
            }
        }

        public Logger MainLogger {
            get {
                return logger;
            }
            set {
                logger = value;
                // Pushes the new logger to the handlers registered so far. Handlers added later
                // keep their own logger.
                foreach (KeyValuePair<string, SpecificHandler> pair in subscribers) {
                    pair.Value.SpecificLogger = value;
                }
            }
        }

        public MainHandler(Pipe DataPipe) {
            data_pipe = DataPipe;
            data_pipe.NewDataEvent += new NewDataEventHandler(DataSwitcher);
        }

        public void AssignSpecificHandler(SpecificHandler Handler) {
            Handler.SendEvent += new EventHandler<DataEventArgs>(SendData);
            // Dictionary.Add throws ArgumentException when the same header is registered twice, so
            // there is one handler per header.
            subscribers.Add(Handler.Header, Handler);
        }

        public void DataSwitcher(object sender, NewDataEventArgs e) {
            int nl = e.Data.IndexOf("\n");

            // Data without a newline is dropped without a log entry.
            if (nl == -1) {
                return;
            } else {
                string header = e.Data.Substring(0, nl);
                string response = e.Data.Substring(nl + 1, e.Data.Length - nl - 1);

                if (subscribers.ContainsKey(header)) {
                    subscribers[header].GetData(response);
                } else {
                    logger.Log("MainHandler", "Header \"" + header + "\" doesn't exist ", null);
                }
            }
        }

        public void SendData(object sender, DataEventArgs e) {
            SpecificHandler specificHandler = sender as SpecificHandler;
            // Adds the sending handler's header and a newline, the same format DataSwitcher splits
            // on.
            data_pipe.SendData(specificHandler.Header + "\n" + e.Data);
        }

        public void Close() {
            OnClose(EventArgs.Empty);
            foreach (KeyValuePair<string, SpecificHandler> pair in subscribers) {
                // A new delegate still unsubscribes, because delegates are compared by target and
                // method.
                pair.Value.SendEvent -= new EventHandler<DataEventArgs>(SendData);
            }
            data_pipe.NewDataEvent -= new NewDataEventHandler(DataSwitcher);
            this.subscribers = null;
        }

    }
}
