/*
 * NumericHandler with the Header "Filtered:" and nothing else of its own; subscribing and
 * tab-separated row parsing are inherited.
 */
namespace PipeConnector.ClientDataHandler
{
    public class FilteredHandler : NumericHandler {
        private static readonly string _header = "Filtered:";
        public override string Header {
            get {
                return _header;
            }
        }
        public FilteredHandler(MainHandler Handler) : base(Handler) { }
    }
}
