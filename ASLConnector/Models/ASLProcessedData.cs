/*
 * ASLProcessedData wraps a list of ProcessedData rows, and ProcessedData holds sixteen doubles
 * whose numbered comments give each field's position from 0 to 15. The default constructor starts
 * with an empty list, and the other copies a given list.
 */
using System.Collections.Generic;

namespace ASLConnector.Models
{
    public class ASLProcessedData
    {
        public List<ProcessedData> Data { get; set; }
        public ASLProcessedData()
        {
            Data = new List<ProcessedData>();
        }
        /// <summary>
        /// Copies the list, so later adds or removes on dataIn do not affect Data, but both lists
        /// share the same ProcessedData objects. A null dataIn throws ArgumentNullException.
        /// </summary>
        public ASLProcessedData(List<ProcessedData> dataIn)
        {
            Data = new List<ProcessedData>(dataIn);
        }
    }
    


    public class ProcessedData
    {
        //0
        public double BreathFileNumber { get; set; }
        //1
        public double Time { get; set; }
        //2
        public double VolumeCompInFRC { get; set; }
        //3
        public double AirwayPressure { get; set; }
        //4
        public double MusclePressure { get; set; }
        //5
        public double TotalVolume { get; set; }
        //6
        public double TotalFlow { get; set; }
        //7
        public double Chamber1Pressure { get; set; }
        //8
        public double Chamber2Pressure { get; set; }
        //9
        public double Chamber1Volume { get; set; }
        //10
        public double Chamber2Volume { get; set; }
        //11
        public double Chamber1Flow { get; set; }
        //12
        public double Chamber2Flow { get; set; }
        //13
        public double VentVolume { get; set; }
        //14
        public double VentFlow { get; set; }
        //15
        public double VentPressure { get; set; }
        public ProcessedData()
        {

        }
    }
}
