/*
 * Holds an error's message, status and options as read-only values, each set once through the
 * constructor and exposed through getters.
 */
namespace ASLConnector
{
	public class ASLErrorEventArgs
	{
		private readonly string _message;
		private readonly string _status;
		private readonly string _options;

		public string Message => _message;
		public string Status => _status;
		public string Options => _options;

		private ASLErrorEventArgs(string Message, string Status, string Options)
		{
			_message = Message;
			_status = Status;
			_options = Options;
		}
	}
}
