/*
 * ASLRawData turns a two-dimensional sample array into a list of RawData rows, one per sample, by
 * fixed column positions. RawData holds one sample's time, pressures, volumes, flow, breath file
 * number, aux channels and oxygen value, and ToString writes a tab-separated subset of them.
 */
using System.Collections.Generic;

namespace ASLConnector.Models
{
    public class ASLRawData
    {
        public List<RawData> Data { get; set; }

        public ASLRawData()
        {
            Data = new List<RawData>();
        }
        /// <summary>
        /// Reads rows 0 to newValues-1, so dataArray needs at least that many rows and 14 columns.
        /// Column 0 is time, 1–3 the pressures, 4–6 the volumes, 7–8 the chamber pressures, 9 the
        /// breath file number and 11–13 Aux1, Aux2 and OxygenSensor. Column 10 is not read, and
        /// newValues of 0 gives an empty list.
        /// </summary>
        public ASLRawData(int newValues, double[,] dataArray)
        {
            Data = new List<RawData>();

            for (int j = 0; j < newValues; j++)
            {
                RawData datum = new RawData();
                datum.Time = dataArray[j, 0];
                
                datum.AirwayPressure = dataArray[j, 1];
                datum.MusclePressure = dataArray[j, 2];
                datum.TrachealPressure = dataArray[j, 3];
                
                datum.Chamber1Volume = dataArray[j, 4];
                datum.Chamber2Volume = dataArray[j, 5];
                datum.TotalVolume = dataArray[j, 6];
                
                datum.Chamber1Pressure = dataArray[j, 7];
                datum.Chamber2Pressure = dataArray[j, 8];
                
                datum.BreathFileNumber = dataArray[j, 9];
                datum.Aux1 = dataArray[j, 11];
                datum.Aux2 = dataArray[j, 12];
                datum.OxygenSensor = dataArray[j, 13];
                Data.Add(datum);
            }
        }
    }


    public class RawData
    {
        public double Time { get; set; }
        
        public double AirwayPressure { get; set; }
        public double MusclePressure { get; set; }
        public double TrachealPressure { get; set; }
        
        public double Chamber1Volume { get; set; }
        public double Chamber2Volume { get; set; }
        public double TotalVolume { get; set; }
        
        public double Chamber1Pressure { get; set; }
        public double Chamber2Pressure { get; set; }
        
        /// <summary>
        /// The array constructor does not set Flow, so rows built there keep 0.
        /// </summary>
        public double Flow { get; set; }

        public double BreathFileNumber { get; set; }
        public double Aux1 { get; set; }
        public double Aux2 { get; set; }
        public double OxygenSensor { get; set; }

        public RawData()
        {

        }
        public override string ToString()
        {
            // Writes ten tab-separated fields in this order with no trailing tab, using the
            // current culture's number format.
            return ( Time.ToString() + "\t" + TotalVolume.ToString() + "\t" + Chamber1Volume.ToString() + "\t" + Chamber2Volume.ToString() + "\t" + MusclePressure.ToString() + "\t" + AirwayPressure.ToString() + "\t" 
                + Chamber1Pressure.ToString() + "\t" + Chamber2Pressure.ToString() + "\t" + TrachealPressure.ToString() + "\t" + Flow.ToString());
        }       
    }
}
