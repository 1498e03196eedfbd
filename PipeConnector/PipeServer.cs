/*
 * Runs the connector side: a static coordinator that keeps a ServerThread listening for the next
 * client, plus one thread per connected client. Each ServerThread creates a pipe pair and signals
 * the shared event to release one waiting PipeClient. It then waits for that client, raises
 * ConnectedEvent and loops in ReadData. The first ConnectedEvent raises mincount to 2, so Run
 * keeps polling until only the idle listener is left. It then connects a "Closer" client to that
 * listener and closes the event. ConnectedEvent hands each subscriber the ServerThread, through
 * which it can receive messages and call Close.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Security.AccessControl;
using ASLFileHandler;

namespace PipeConnector
{
    public static class PipeServer
    {
        public class ServerThread : Pipe {

            private NamedPipeServerStream in_pipe;
            private NamedPipeServerStream out_pipe;

            public override event NewDataEventHandler NewDataEvent;
            protected override void OnNewData(NewDataEventArgs e) {
                if (NewDataEvent != null) {
                    NewDataEvent(this, e);
                }
            }

            public event EventHandler PipeBrokenEvent;
            protected void OnPipeBroken() {
                if (PipeBrokenEvent != null) {
                    PipeBrokenEvent(this, EventArgs.Empty);
                }
            }
            
            public ServerThread() { }

            public void ThreadTask() {
                // Each pipe name allows up to 10 instances, so up to 10 threads can be connected
                // or listening at once.
                in_pipe = new NamedPipeServerStream("ASLInPipe", PipeDirection.In, 10);
                out_pipe = new NamedPipeServerStream("ASLOutPipe", PipeDirection.Out, 10);

                GlobalLogger.Log("PipeServer", "New Pipe created.");
                // Allow new pipe to be created
                int threadId = Thread.CurrentThread.ManagedThreadId;
                // The event is auto-reset, so this Set lets exactly one client blocked in
                // PipeClient.Start through; on non-Windows the local event has no waiters.
                connector_wait_handle.Set();
                GlobalLogger.Log("PipeServer", "Release next waiting client.");

                // Wait for connection
                in_pipe.WaitForConnection();
                out_pipe.WaitForConnection();

                // Raised before the handshake; NewConnection answers it by starting the next
                // listening thread, so another client can be accepted while this one is served.
                OnConnected(new ConnectedEventArgs(this, threadId));

                try {
                    in_stream = new StreamString(in_pipe);
                    out_stream = new StreamString(out_pipe);

                    // Send Connection established
                    out_stream.WriteString("I am the one true server!");

                    // Receive client name
                    string client_name = in_stream.ReadString();

                    Thread.CurrentThread.Name = "PipeServer: " + client_name;

                    GlobalLogger.Log("Pipeserver", "Client '" + client_name + "' connected on thread-ID [" + threadId + "].");

                    // Read data from the pipe
                    ReadData();
                } catch (OverflowException) {
                    // ReadString throws OverflowException when it reads a negative length from a
                    // closed pipe; Kill then raises PipeBrokenEvent and the thread ends.
                    Kill();
                } catch (Exception e) {

                    System.IO.StringWriter writer = new System.IO.StringWriter();
                    writer.WriteLine("Exeption caught: {0}", e);

                    GlobalLogger.Log("PipeServer", writer.ToString());

                    Kill();
                }
            }

            public override void Close() {
                // Sets closing first so ReadData stops, then writes the acknowledgement straight
                // to the stream, past the closing check in SendData; PipeClient's close handler
                // shuts its pipes when it sees the body "ACK".
                if(!closing) {
                    closing = true;
                    // Send close acknoledgement
                    out_stream.WriteString("Server:\nACK");
                    in_pipe.Close();
                    out_pipe.Close();
                }
            }

            public override void Kill() {
                // Close and Kill both check closing, so whichever runs first wins and the other
                // does nothing; only Kill raises PipeBrokenEvent.
                if (!closing) {
                    GlobalLogger.Log("PipeServer", "Client disconnected unexpectedly without following the protocol. Recovering...");
                    closing = true;
                    in_pipe.Close();
                    out_pipe.Close();

                    OnPipeBroken();
                }
            }
        }

        public static event ConnectedEventHandler ConnectedEvent;
        static private void OnConnected(ConnectedEventArgs e) {
            if (ConnectedEvent != null)
                ConnectedEvent(null, e);
        }

        static private EventWaitHandle connector_wait_handle;

        static private List<Thread> servers = new List<Thread>();
        static private byte mincount = 1;

        static public void Run() {
            // An existing event means a client already created it, so it is reused rather than
            // recreated.
            if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting("WaitForASLConnector", out connector_wait_handle)) {
                GlobalLogger.Log("PipeServer", "ASL500 pipe server started on client request");

                GlobalLogger.Log("PipeServer", "Released waiting clients");
            } else if (!OperatingSystem.IsWindows()) {
                // Named events and their ACLs are Windows-only: the clients connect straight to the pipes.
                connector_wait_handle = new EventWaitHandle(false, EventResetMode.AutoReset);
                GlobalLogger.Initialize();
                GlobalLogger.Log("PipeServer", "ASL500 pipe server started");
            } else {
                // The ACL matches the one PipeClient.Start sets when it is the one creating the
                // event.
                SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(usersSid, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                security.AddAccessRule(rule);

                bool createdNew;
                connector_wait_handle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, "WaitForASLConnector", out createdNew, security);

                GlobalLogger.Initialize();

                GlobalLogger.Log("PipeServer", "ASL500 pipe server started");

                GlobalLogger.Log("PipeServer", "Waiting for client connect...");
            }
            
            // Wait for the first connection to start the other servers
            ConnectedEvent += new ConnectedEventHandler(NewConnection);

            // Spawn first server that waits for a connection
            ServerThread server = new ServerThread();
            servers.Add(new Thread(new ThreadStart(server.ThreadTask)));
            servers[servers.Count - 1].Start();
            Thread.Sleep(250);

            // Wait while there are open servers or we need to keep one open at minimum
            while (servers.Count >= mincount) {
                for (int i = 0; i < servers.Count; i++) {
                    if (servers[i] != null) {
                        // Join with 250 ms serves as a poll; a finished thread is taken out of the
                        // list under the same lock NewConnection takes.
                        if (servers[i].Join(250)) {
                            GlobalLogger.Log("PipeServer", "thread '" + servers[i].Name + "', with thread-ID [" + servers[i].ManagedThreadId + "] finished");
                            lock (servers) {
                                servers[i] = null;
                                servers.Remove(servers[i]);
                            }
                        }
                    }
                }
                Thread.Sleep(500);
            }
            // The remaining listener is otherwise blocked in WaitForConnection; CloseConnection
            // connects a client to it.
            CloseConnection();
            Thread close_thread = new Thread(new ThreadStart(connector_wait_handle.Close));
            close_thread.Start();
        }

        private static bool _closing = false;
        static private void NewConnection(object sender, ConnectedEventArgs e) {
            if (!_closing) {
                // From the first connection on, Run needs two threads to keep looping: the
                // listener plus at least one client.
                mincount = 2;
                // Spawn a new server to accept multiple clients
                ServerThread server = new ServerThread();
                // Run removes finished threads from the same list meanwhile.
                lock (servers) {
                    servers.Add(new Thread(new ThreadStart(server.ThreadTask)));
                    servers[servers.Count - 1].Start();
                }
            }
        }

        static public void CloseConnection() {
            // _closing stops NewConnection from spawning another listener when the Closer client
            // is accepted.
            _closing = true;
            GlobalLogger.Log("PipeServer", "Close the last opened pipe");
            PipeClient closeClient = new PipeClient();
            // Start blocks until the listener is reachable and the handshake is done; on Windows
            // it first waits for the listener's Set on the named event.
            closeClient.Start("Closer");
            closeClient.Close();
            // ReadOnce blocks for the server's reply to the close request, so _closing is cleared
            // only after it arrives.
            closeClient.ReadOnce();
            _closing = false;
        }
    }

    public class ConnectedEventArgs : System.EventArgs {
        private readonly PipeServer.ServerThread server;
        /// <summary>
        /// Managed thread ID of the ServerThread that accepted the client, captured before that
        /// thread is renamed with the client's name.
        /// </summary>
        private readonly int thread_id;

        public PipeServer.ServerThread Server {
            get {
                return this.server;
            }
        }

        public int ThreadID {
            get {
                return this.thread_id;
            }
        }

        public ConnectedEventArgs(PipeServer.ServerThread Server, int ThreadID) {
            this.server = Server;
            this.thread_id = ThreadID;
        }
    }

    /// <summary>
    /// Carries one complete received message, header and body included, as returned by
    /// StreamString.ReadString.
    /// </summary>
    public class NewDataEventArgs : System.EventArgs {
        private readonly string _data;

        public string Data {
            get {
                return this._data;
            }
        }

        public NewDataEventArgs(string Data) {
            this._data = Data;
        }
    }
}
