using PipeConnector;
using PipeConnector.ClientDataHandler;

namespace ASLConnector.CommandHandler
{
	// A handler that splits incoming data into commands before executing them
	public abstract class SpecificCommandHandler : SpecificHandler
	{
		public SpecificCommandHandler(PipeConnector.ClientDataHandler.MainHandler Handler) : base(Handler) { }

		public override void GetData(string Data)
		{
			// Spaces and tabs both split tokens, and consecutive delimiters yield empty tokens, so
			// arguments must be separated by exactly one delimiter.
			char[] delimiters = new char[] { ' ', '\t' };
			string[] Commands = Data.Split(delimiters);

			ExecuteCommands(Commands);
		}

		public abstract void ExecuteCommands(string[] Commands);
	}
}
