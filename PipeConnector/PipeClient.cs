/*
 * Client end of the two named pipes to the connector process. On Windows, Start coordinates
 * through a named event, creating it and launching ASLConnector.exe if it does not exist yet. It
 * then connects its out pipe to ASLInPipe and its in pipe to ASLOutPipe, checks the server's
 * greeting and sends the client name. Each received message is handed to every NewDataEvent
 * subscriber on its own thread-pool task. Close asks the server to close and shuts the pipes when
 * the ACK arrives; Kill shuts them at once.
 */
using System;
using System.Linq;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Threading;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Diagnostics;
using ASLFileHandler;

namespace PipeConnector {

    public class PipeClient : Pipe {

        private string clientName = "PipeClient";

        private NamedPipeClientStream in_pipeClient;

        private NamedPipeClientStream out_pipeClient;

        public override event NewDataEventHandler NewDataEvent;
        protected override void OnNewData(NewDataEventArgs e) {

            // With no handler subscribed the message has no one to go to.
            Delegate[] invocationList = NewDataEvent?.GetInvocationList() ?? Array.Empty<Delegate>();
            for (int i = 0; i < invocationList.Count(); ++i) {
                NewDataEventHandler handler = (NewDataEventHandler)invocationList[i];

                // Handlers run on thread-pool tasks, so they run alongside the reading loop and
                // each other in no fixed order; a handler that throws only triggers the log line
                // in EndAsyncEvent.
                Task.Run(() => handler(this, e)).ContinueWith(EndAsyncEvent, TaskContinuationOptions.OnlyOnFaulted);

            }
        }

        /// <summary>
        /// Runs only for faulted handler tasks; the exception itself is not written to the log.
        /// </summary>
        private void EndAsyncEvent(Task handlerTask) {
            GlobalLogger.Log("PipeClient", "An event listener was destroyed!");
        }

        public bool Start() {
            return this.Start("Default");
        }

        public bool Start(string ClientName) {
            clientName = ClientName;

            // Named events and their ACLs are Windows-only; elsewhere Connect below waits for the server.
            if (OperatingSystem.IsWindows()) {
                EventWaitHandle connector_wait_handle;

                // If the event does not exist yet, this client creates it before starting
                // ASLConnector.exe.
                if (!EventWaitHandle.TryOpenExisting("WaitForASLConnector", out connector_wait_handle)) {
                    SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    // The ACL lets the built-in Users group signal the event (Modify) and wait on
                    // it (Synchronize).
                    EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(usersSid, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
                    EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                    security.AddAccessRule(rule);

                    bool createdNew;
                    connector_wait_handle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, "WaitForASLConnector", out createdNew, security);

                    GlobalLogger.Initialize();

                    GlobalLogger.Log("PipeConnector", "Client " + ClientName + " is starting the ASLConnector");

                    Process ASLConnector = new Process();
                    ASLConnector.StartInfo.FileName = "ASLConnector.exe";
                    ASLConnector.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ASLConnector.StartInfo.CreateNoWindow = true;
                    ASLConnector.Start();

                }

                GlobalLogger.Log("PipeConnector", "Client " + ClientName + " is waiting for permission to connect with ASLConnector");
                int timeout = 5000;
                // The event is auto-reset: each Set from a server thread, made once its pipe
                // instances exist, releases one waiting client; after 5000 ms without one, Start
                // calls itself again.
                if (!connector_wait_handle.WaitOne(timeout)) {
                    GlobalLogger.Log("PipeConnector", "Client " + ClientName + " waiting timed out. Retry.");
                    return this.Start(ClientName);
                }
                connector_wait_handle.Close();
            }

            GlobalLogger.Log("PipeConnector", "Client " + ClientName + " got permission to connect with ASLConnector and is invoking connection...");

            // Open the pipes
            out_pipeClient = new NamedPipeClientStream(".", "ASLInPipe", PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.Identification);
            // The names cross: this client writes into the server's ASLInPipe and reads from its
            // ASLOutPipe.
            in_pipeClient = new NamedPipeClientStream(".", "ASLOutPipe", PipeDirection.In, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);

            // Connect without a timeout blocks until the server has a listening instance.
            out_pipeClient.Connect();
            in_pipeClient.Connect();

            // Create streams from the pipes
            out_stream = new StreamString(out_pipeClient);
            in_stream = new StreamString(in_pipeClient);

            // Test connection
            string serverMessage = in_stream.ReadString();
            // The server speaks first; only an exact match lets the client send its name, which
            // the server uses to name its thread.
            if (serverMessage == "I am the one true server!") {
                GlobalLogger.Log("PipeConnector", "Client " + ClientName + " established connection with ASLConnector");

                // Send client name
                out_stream.WriteString(ClientName);
                return true;
            } else {
                GlobalLogger.Log("PipeConnector", "Client " + ClientName + " refused connection with ASLConnector: Wrong verification string.");
                
                in_pipeClient.Close();
                out_pipeClient.Close();

                return false;
            }
        }

        public void ReadOnce() {
            // Reads one message synchronously and dispatches it through OnNewData; CloseConnection
            // uses it to take the server's reply after Close.
            OnNewData(new NewDataEventArgs(in_stream.ReadString()));
        }

        public override void Close() {
            // Does nothing until Start has created the streams. Setting closing ends the ReadData
            // loop after its current read and makes SendData write nothing.
            if (out_stream != null) {
                GlobalLogger.Log("PipeConnector", "Client " + clientName + " is closing the connection with ASLConnector.");

                closing = true;

                // The acknowledgement handler is in place before the server can answer.
                this.NewDataEvent += (object sender, NewDataEventArgs e) => {
                    // Messages have the form header, newline, body; a message with no newline is
                    // ignored, and only the body "ACK" closes the pipes.
                    int nl = e.Data.IndexOf("\n");

                    if (nl == -1) {
                        return;
                    } else {
                        string response = e.Data.Substring(nl + 1, e.Data.Length - nl - 1);

                        if (response == "ACK") {
                            // Waits for the request below to be written out before the pipes close.
                            lock (out_stream) {
                                in_pipeClient.Close();
                                out_pipeClient.Close();
                            }
                        }

                        GlobalLogger.Log("PipeConnector", "Client " + clientName + " successfully closed connecction with ASLConnector.");
                    }
                };

                lock (out_stream) {
                    out_stream.WriteString("Server:\nclose");
                }
            }
        }

        public override void Kill() {
            // Called from Pipe.ReadData when the connection is lost and from SendData on an
            // IOException; unlike Close it does not wait for the server.
            GlobalLogger.Log("PipeConnector", "Client " + clientName + " was killed, because the connection to the server was lost.");

            closing = true;

            in_pipeClient.Close();
            out_pipeClient.Close();
        }
    }
}
