namespace PipeConnector.ClientDataHandler
{
    public class RawHandler : NumericHandler {
        /// <summary>
        /// Header for raw data; everything else comes from NumericHandler.
        /// </summary>
        private static readonly string _header = "Raw:";
        public override string Header {
            get {
                return _header;
            }
        }
        public RawHandler(MainHandler Handler) : base(Handler) { }
    }
}
