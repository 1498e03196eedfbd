/*
 * Sends fixed inflate commands for either side through the base class's SendEvent; received data
 * is ignored.
 */
namespace PipeConnector.ClientDataHandler
{
    public class PneumoHandler : SpecificHandler
    {
        static readonly string _pneumothorax = "PneumoThorax:";
        public override string Header => _pneumothorax;

        public PneumoHandler(MainHandler Handler) : base(Handler) 
        {
        }

        /// <summary>
        /// The body is empty, so data received for this header has no effect.
        /// </summary>
        public override void GetData(string Data)
        {
        }

        public void InflateRight()
        {
            OnSend(new DataEventArgs("inflate_right"));
        }

        public void InflateLeft()
        {
            OnSend(new DataEventArgs("inflate_left"));
        }
    }
}
