/*
 * Closes the client connection through the MainHandler given at construction whenever a Server
 * command contains a close token.
 */
using PipeConnector.ClientDataHandler;

namespace ASLConnector.CommandHandler
{
    public class ServerHandler : SpecificCommandHandler
    {
        const string _header = "Server:";
        PipeConnector.ClientDataHandler.MainHandler handler;
        private readonly int thread_id;

        public override string Header
        {
            get { return _header; }
        }

        public ServerHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
            handler = Handler;
        }

        public override void ExecuteCommands(string[] Commands)
        {
            // Each close token calls Close, so two such tokens mean two calls.
            for (int i = 0; i < Commands.Length; i++)
                if (Commands[i] == "close")
                    handler.Close();
        }
    }
}
