/*
 * Numeric channel handler that differs from NumericHandler only in its Header, "BreathByBreath:";
 * subscribing and row parsing are inherited.
 */
namespace PipeConnector.ClientDataHandler
{
    public class BreathByBreathHandler : NumericHandler {
        private static readonly string _header = "BreathByBreath:";
        public override string Header {
            get {
                return _header;
            }
        }
        public BreathByBreathHandler(MainHandler Handler) : base(Handler) { }
    }
}
