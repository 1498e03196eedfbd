/*
 * Plain holder for seven analog readings as doubles, each zero until set.
 */
namespace ASLConnector.Models
{
    public class ASLAnalogRawData
    {
        public double O2 { get; set; }
        public double BarometricPressure { get; set; }
        public double AmbientTemperature { get; set; }
        public double URef { get; set; }
        public double PistonTemperatureSetting { get; set; }
        public double Aux1 { get; set; }
        public double Aux2 { get; set; }

        public ASLAnalogRawData()
        {

        }
    }
}
