/*
 * Base for handlers that supply a header, parse incoming text in GetData and raise SendEvent with
 * outgoing text; passing a MainHandler registers the handler at construction.
 */
using ASLFileHandler;
using System;

namespace PipeConnector.ClientDataHandler
{
    public abstract class SpecificHandler
    {
        /// <summary>
        /// Sets the specifich logger for this class.
        /// </summary>
        public Logger SpecificLogger { set { logger = value; } }
        protected Logger logger = new Logger(null);
        public abstract string Header { get; }
        public abstract void GetData(string Data);
        public event EventHandler<DataEventArgs> SendEvent;
        protected void OnSend(DataEventArgs e)
        {
            SendEvent?.Invoke(this, e);
        }

        public SpecificHandler(MainHandler Handler) 
        {
            Handler.AssignSpecificHandler(this);
        }
        /// <summary>
        /// Registers nothing, so the handler must be assigned to a MainHandler separately.
        /// </summary>
        public SpecificHandler() 
        { }
    }
}
