/*
 * Plain holder for analysis inputs: sampling frequency and period, resistances and compliances,
 * temperatures, barometric pressure, deadspace, connector and tubing resistance, a
 * spontaneous-breath flag, breath file number and lung model. It contains no logic.
 */
namespace ASLConnector.Models
{
    public class VarsForAnalysis
    {
        public double Frequency { get; set; }
        public double RTracheaIn { get; set; }
        public double RTracheaOut { get; set; }
        public double RLeftIn { get; set; }
        public double RLeftOut { get; set; }
        public double RRightIn { get; set; }
        public double RRightOut { get; set; }
        public double CLeft { get; set; }
        public double CRight { get; set; }
        public double CLeftCompensated { get; set; }
        public double CRightCompensated { get; set; }
        public double GasTemp { get; set; }
        public double CylinderTemp { get; set; }
        public double Pbaro { get; set; }
        public double URC { get; set; }
        public double SamplePeriod { get; set; }
        public bool SpontaneousBreath { get; set; }
        
        public int BreathFileNum { get; set; }
        public int LungModel { get; set; }

        public double CylinderDeadspace { get; set; }            
        public double Rconnector { get; set; }
        public double Rtubing { get; set; }

        /// <summary>
        /// Sets nothing, so every double and int starts at 0 and SpontaneousBreath starts false
        /// until assigned.
        /// </summary>
        public VarsForAnalysis()
        {

        }
    }
}
