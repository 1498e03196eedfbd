/*
 * Handles PneumoThorax commands by walking every token in order. Inflate_right and inflate_left
 * trigger the matching LungDLL.PneumoThorax call. Each token, known or not, is logged on receipt,
 * and unknown ones are logged again as not found.
 */
namespace ASLConnector.CommandHandler
{
    public class PneumoHandler : SpecificCommandHandler
    {
        const string _header = "PneumoThorax:";
        private readonly int thread_id;
        
        public override string Header
        {
            get { return _header; }
        }
        
        public PneumoHandler(PipeConnector.ClientDataHandler.MainHandler Handler, int ThreadID) : base(Handler)
        {
            thread_id = ThreadID;
        }
        
        public override void ExecuteCommands(string[] Commands)
        {
            // Tokens are independent, so one command holding both names inflates both sides in the
            // order given.
            for (int i = 0; i < Commands.Length; i++)
            {
                MainHandler.ASLLogger.Log("Pneumo X", "Command data received - " + Commands[i], null, false);
                switch (Commands[i])
                {
                    case "inflate_right":
                        MainHandler.ASLLogger.Log("PneumoThorax", "right activated", null, false);
                        LungDLL.PneumoThorax.InflateRight();
                        break;
                    case "inflate_left":
                        MainHandler.ASLLogger.Log("PneumoThorax", "left activated", null, false);
                        LungDLL.PneumoThorax.InflateLeft();
                        break;
                    default:
                        MainHandler.ASLLogger.Log("PneumoThorax", "subcommand not found", null, false);
                        break;
                }
            }
        }
    }
}
