/*
 * Holds sampled data in two stages and reshapes it for charts. ASLRawData unpacks a numeric matrix
 * row by row into RawData entries. It also keeps a static two-row history of chamber volumes and
 * pressures, which lasts across instances until ResetPrevValues is called. ASLProcessedData wraps
 * a list of ProcessedData. LastBreathChartData and ProcessedChartData copy selected fields out of
 * processed or raw entries into the series and points that a chart consumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ASLConnector.Models;

namespace ASLConnector
{
    public class ASLRawData
    {
        /// <summary>
        /// Both constructors set this to a new list, so it is never null right after construction.
        /// </summary>
        public List<RawData> Data { get; set; } //list of raw data entries

        public ASLRawData()
        {
            Data = new List<RawData>();
        }
        /// <summary>
        /// These are static, so every ASLRawData instance shares one history: prev holds the value
        /// from the most recently read row, and pprev holds the row before it.
        /// </summary>
        private static double prevVol1 = 0;
        private static double pprevVol1 = 0;
        private static double prevVol2 = 0;
        private static double pprevVol2 = 0;

        private static double prevPres1 = 0;
        private static double pprevPres1 = 0;
        private static double prevPres2 = 0;
        private static double pprevPres2 = 0;
        /// <summary>
        /// Zeroes the shared history; otherwise the next matrix starts with values left over from
        /// the previous construction.
        /// </summary>
        public static void ResetPrevValues()
        {
            prevVol1 = 0;
            pprevVol1 = 0;
            prevVol2 = 0;
            pprevVol2 = 0;

            prevPres1 = 0;
            pprevPres1 = 0;
            prevPres2 = 0;
            pprevPres2 = 0;
        }
        
        /// <summary>
        /// Reads the first newValues rows of dataArray, so the matrix needs at least newValues rows
        /// and 14 columns or indexing throws IndexOutOfRangeException. Columns 6 and 10 are never
        /// read. With newValues of 0 the list stays empty.
        /// </summary>
        public ASLRawData(int newValues, double[,] dataArray)
        {
            Data = new List<RawData>();
            for (var i = 0; i < newValues; i++)
            {
                var dataEntry = new RawData();
                dataEntry.Time = dataArray[i, 0];
                dataEntry.AirwayPressure = dataArray[i, 1];
                dataEntry.MusclePressure = dataArray[i, 2];
                dataEntry.TrachealPressure = dataArray[i, 3];
                var vol1 = dataArray[i, 4];
                var vol2 = dataArray[i, 5];
                var pres1 = dataArray[i, 7];
                var pres2 = dataArray[i, 8];
                dataEntry.Chamber1Volume = vol1;
                dataEntry.Chamber2Volume = vol2;
                // TotalVolume and TidalVolume both receive the chamber sum, e.g. 0.2 and 0.3 give
                // 0.5 for each.
                dataEntry.TotalVolume = vol1 + vol2;
                dataEntry.TidalVolume = vol1 + vol2;
                dataEntry.Chamber1Pressure = pres1;
                dataEntry.Chamber2Pressure = pres2;
                dataEntry.BreathFileNumber = dataArray[i, 9];
                dataEntry.Aux1 = dataArray[i, 11];
                dataEntry.Aux2 = dataArray[i, 12];
                dataEntry.OxygenSensor = dataArray[i, 13];
                // Shifts the history by one row before storing the current row, so after the loop
                // prev holds the last row and pprev the second-to-last.
                pprevVol1 = prevVol1;
                prevVol1 = vol1;
                pprevVol2 = prevVol2;
                prevVol2 = vol2;

                pprevPres1 = prevPres1;
                prevPres1 = pres1;
                pprevPres2 = prevPres2;
                prevPres2 = pres2;

                Data.Add(dataEntry);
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
        /// The matrix constructor never fills this, so it stays 0 unless assigned elsewhere.
        /// </summary>
        public double Flow { get; set; }
        public double BreathFileNumber { get; set; }
        public double TidalVolume { get; set; }
        public double Aux1 { get; set; }
        public double Aux2 { get; set; }
        public double OxygenSensor { get; set; }
        /// <summary>
        /// The matrix constructor leaves this null.
        /// </summary>
        public List<VarsForAnalysis> VarsForAnalysis { get; set; }

        /// <summary>
        /// Builds one tab-separated line in a fixed column order that differs from the property
        /// order; the leading empty string makes every + a string concatenation rather than an
        /// addition of doubles.
        /// </summary>
        public override string ToString()
        {
            return "" + Time + "\t" + TotalVolume + "\t" + Chamber1Volume + "\t" + Chamber2Volume + "\t" + MusclePressure + "\t" +
                AirwayPressure + "\t" + Chamber1Pressure + "\t" + Chamber2Pressure + "\t" + TrachealPressure + "\t" + Flow;
        }
    }
    public class ASLProcessedData
    {
        public List<ProcessedData> Data { get; set; }  //list of processed data entries

        public ASLProcessedData()
        {
            Data = new List<ProcessedData>();
        }

        /// <summary>
        /// Copies the list, so later adds or removes don't affect the caller's list, though the
        /// ProcessedData objects are shared. A null list throws ArgumentNullException.
        /// </summary>
        public ASLProcessedData(List<ProcessedData> dataIn)
        {
            Data = new List<ProcessedData>(dataIn);
        }
    }

    public class ProcessedData
    {
        public double BreathFileNumber { get; set; }
        public double Time { get; set; }
        public double VolumeCompInFRC { get; set; }
        public double AirwayPressure { get; set; }
        public double MusclePressure { get; set; }
        public double TotalVolume { get; set; }
        public double TidalVolume { get; set; }
        public double TotalFlow { get; set; }
        public double Chamber1Pressure { get; set; }
        public double Chamber2Pressure { get; set; }
        public double Chamber1Volume { get; set; }
        public double Chamber2Volume { get; set; }
        public double Chamber1Flow { get; set; }
        public double Chamber2Flow { get; set; }
        public double VentVolume { get; set; }
        public double VentFlow { get; set; }
        public double VentPressure { get; set; }
    }

    public class LastBreathChartData
    {
        public List<double> Time { get; set; }
        public List<double> TotalVolume { get; set; }

        /// <summary>
        /// Takes samples from the first StartInsp index up to, but not including, the first EndExp
        /// index, e.g. 100 and 103 give indices 100, 101 and 102. If either index list is empty,
        /// both series stay null; if the start isn't below the end, they are empty.
        /// </summary>
        public LastBreathChartData(ASLProcessedData dataIn, ASLBreathIndices indices)
        {
            if (indices.StartInsp.Any() && indices.EndExp.Any())
            {
                try
                {
                    Time = new List<double>();
                    TotalVolume = new List<double>();
                    for (var i = indices.StartInsp.First(); i < indices.EndExp.First(); i++)
                    {
                        Time.Add(dataIn.Data[i].Time);
                        TotalVolume.Add(dataIn.Data[i].TotalVolume);
                    }
                }
                catch(Exception e)
                {
                    // An index past the end of dataIn lands here and is printed to the console;
                    // samples added before the failure remain in both lists.
                    Console.WriteLine("Error creating last breath chart data! dataIn length: " + dataIn.Data.Count().ToString() + e.ToString());
                }
            }
        }

        public LastBreathChartData()
        {
        }

        /// <summary>
        /// Copies every raw sample in order, with no breath windowing.
        /// </summary>
        public LastBreathChartData(List<RawData> dataIn)
        {
            Time = new List<double>();
            TotalVolume = new List<double>();

            for (var i = 0; i < dataIn.Count; i++)
            {
                Time.Add(dataIn[i].Time);
                TotalVolume.Add(dataIn[i].TotalVolume);
            }
        }
    } 

    public class ASLProcessedChartData
    {
        public List<ProcessedChartData> ChartData { get; set; }

        public ASLProcessedChartData()
        {
            ChartData = new List<ProcessedChartData>();
        }
    }

    public class ProcessedChartData
    {
        public double X { get; set; }
        public double Time { get; set; }
        public double AirwayPressure { get; set; }
        public double MusclePressure { get; set; }
        public double TrachealPressure { get; set; }
        public double Chamber1Volume { get; set; }
        public double Chamber2Volume { get; set; }
        public double TotalVolume { get; set; }
        public double TidalVolume { get; set; }
        public double Chamber1Pressure { get; set; }
        public double Chamber2Pressure { get; set; }
        public double Flow { get; set; }
        public ProcessedChartData() { }
        /// <summary>
        /// Copies only the fields listed here; TotalFlow becomes Flow, while X and TrachealPressure
        /// stay 0.
        /// </summary>
        public ProcessedChartData(ProcessedData dataIn)
        {
            Time = dataIn.Time;
            TotalVolume = dataIn.TotalVolume;
            TidalVolume = dataIn.TidalVolume;
            Chamber1Volume = dataIn.Chamber1Volume;
            Chamber2Volume = dataIn.Chamber2Volume;
            AirwayPressure = dataIn.AirwayPressure;
            Chamber1Pressure = dataIn.Chamber1Pressure;
            Chamber2Pressure = dataIn.Chamber2Pressure;
            MusclePressure = dataIn.MusclePressure;
            Flow = dataIn.TotalFlow;
        }
    }
}
