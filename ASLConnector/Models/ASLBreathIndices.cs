/*
 * Groups breath-related sample positions as separate lists, nine of int and one of bool for
 * detected patient effort. The class only stores them, and nothing here ties the lists together or
 * checks that they have matching lengths.
 */
using System.Collections.Generic;

namespace ASLConnector.Models
{
    public class ASLBreathIndices
    {
        public List<int> StartPatInspEffort { get; set; }
        public List<bool> PatientEffortDetected { get; set; }
        public List<int> StartInsp { get; set; }
        public List<int> VolMax { get; set; }
        public List<int> StartExp { get; set; }
        public List<int> EndExp { get; set; }
        public List<int> AirwayPressureEqualsMin { get; set; }
        public List<int> AirwayPressureEqualsPEEP { get; set; }
        public List<int> EndPatientInspEffort { get; set; }
        public List<int> PeakPressure { get; set; }
        /// <summary>
        /// Every list starts empty rather than null, so callers can Add at once without null
        /// checks.
        /// </summary>
        public ASLBreathIndices()
        {
            StartPatInspEffort = new List<int>();
            PatientEffortDetected = new List<bool>();
            StartInsp = new List<int>();
            VolMax = new List<int>();
            StartExp = new List<int>();
            EndExp = new List<int>();
            AirwayPressureEqualsMin = new List<int>();
            AirwayPressureEqualsPEEP = new List<int>();
            EndPatientInspEffort = new List<int>();
            PeakPressure = new List<int>();
        }
    }
}
