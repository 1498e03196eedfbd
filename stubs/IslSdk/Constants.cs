// Stand-in for the index layouts and helper types of the breathing simulator's device SDK, which is not
// to be had here. The layouts index the program's own arrays, so their values are those of
// Settings.BreathByBreathEnum and Settings.FilteredEnum (and the command handlers' numbers).
using System.Collections.Generic;

namespace IngMar.SDK
{
    public static class Constants
    {
        /// <summary>Positions in the breath-by-breath array (Settings.BreathByBreathEnum).</summary>
        public enum BreathByBreathDataID : short
        {
            ITime = 0, Flow = 1, VInsp = 2, PEEP = 3, PIP = 4, Pressure = 5, F = 6, RR = 7, TPause = 8, Pplat = 9,
            BaseLineVolume = 10, Count = 11
        }

        /// <summary>Columns of the filtered data (Settings.FilteredEnum).</summary>
        public enum FilterData : short
        {
            Time = 0, P = 1, V = 6, PauseTime = 9, FlowLowPass = 16
        }
    }
}

namespace IngMar.SDK.DataModels.ASLData
{
    /// <summary>Columns of the raw and filtered data (Settings.FilteredEnum).</summary>
    public enum ValueLabel
    {
        Time = 0, AirwayPressure = 1, MusclePressure = 2, VentPressure = 3, Chamber1Volume = 4, Chamber2Volume = 5,
        TotalVolume = 6, Chamber1Pressure = 7, Chamber2Pressure = 8, BreathFileNumber = 9, TidalVolume = 10
    }
}

namespace IngMar.SDK.DTO
{
    /// <summary>One breath's mechanics as the SDK reports them, by position.</summary>
    public class BreathByBreathDTO
    {
        public List<Mechanic> Mechanics { get; set; } = new List<Mechanic>();

        public class Mechanic
        {
            public object Value { get; set; }
        }
    }
}

namespace IngMar.SDK.FunctionClasses.Helpers_and_Utils
{
    public static class PeripheralHelper
    {
        /// <summary>The address a serially connected device is served on.</summary>
        public static string ServerIP { get; } = "127.0.0.1";
    }
}
