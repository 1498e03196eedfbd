/*
 * Gathers the simulator's sample streams, derives volumes from them and passes the results on to
 * subscribers and to tab-separated recordings under ASLdata. HandleAnalogRawData keeps the latest
 * analog readings in CurrentAnalogData. HandleRawData copies those readings into a new
 * VarsForAnalysis entry whenever a higher breath number appears, appends samples to RawBuffer and
 * looks for breaths there. It then fills the tidal-volume column from the last volume minimum,
 * compensates it, filters it, raises the raw event, writes the raw file and finally trims
 * RawBuffer to the last volume maximum. DataMutex guards this shared per-run state, and Reset
 * clears it between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ASLConnector.Models;
using IngMar.SDK;
using ASLFileHandler;

namespace ASLConnector
{
    /// <summary>
    /// Holds only static state, so every caller in the process shares one buffer, one breath list
    /// and one set of output files.
    /// </summary>
    public static class DataHandler

    {
        /// <summary>
        /// HandleAnalogRawData sets URef, BarometricPressure and AmbientTemp. CurrentBreathFileNum
        /// is the highest breath number that already has an entry in VarsForAnalysisList.
        /// </summary>
        public static double O2Sensor, BarometricPressure, AmbientTemp, URef, PistonTempSetting, AUX1, AUX2, CurrentBreathFileNum;
        /// <summary>
        /// Holds one entry per breath, appended in the order breath numbers first rise. The factor
        /// methods find entries with First on BreathFileNum, which throws when a sample's breath
        /// has no entry.
        /// </summary>
        public static List<VarsForAnalysis> VarsForAnalysisList;
        /// <summary>
        /// HandleAnalogRawData overwrites this under AnalogDataMutex, and HandleRawData copies its
        /// values into each new breath's entry.
        /// </summary>
        public static ASLAnalogRawData CurrentAnalogData;
        private static ushort currentConversion; //Determines how the raw data is converted as displayed and stored
        /// <summary>
        /// A Mutex belongs to the thread that takes it and can be taken again by that thread,
        /// counting each wait, so each WaitOne below is paired with a ReleaseMutex.
        /// </summary>
        public static Mutex DataMutex = new Mutex();
        public static Mutex AnalogDataMutex = new Mutex();

        private static double _lastVol = 0;
        private static double _lastTime = 0;
        private static int minimaIdx = 0;
        private static bool postInit = false;
        /// <summary>
        /// Reset sets this to 0.
        /// </summary>
        public static double Baseline { get; set; } = 0;

        /// <summary>
        /// Holds the samples since the last kept volume maximum. GetTidalVolume reads
        /// DataProcessor.MinimumVolIndices as positions in this list, so those positions must match
        /// its current contents.
        /// </summary>
        public static List<RawData> RawBuffer;
        /// <summary>
        /// Passed to FastParseBreath as its last argument. Every assignment shown sets it to false.
        /// </summary>
        private static bool _endOfSim;
        /// <summary>
        /// Set true when FastParseBreath counts at least one breath; this selects the
        /// breath-analysis step in HandleRawData.
        /// </summary>
        private static bool _processBreathData;
        

        public static event NewContinuousDataEventHandler NewRawDataEvent;
        /// <summary>
        /// Has no try/catch, so a throwing subscriber ends the caller's work. In HandleRawData this
        /// skips the raw file write that follows.
        /// </summary>
        private static void OnNewRawData(NewContinuousDataEventArgs e)
        {
            if (NewRawDataEvent != null)
                NewRawDataEvent(null, e);
        }
        public static event NewContinuousDataEventHandler NewFilteredDataEvent;
        /// <summary>
        /// Catches and prints subscriber errors, so HandleFilteredData still goes on to write the
        /// processed file after a failing subscriber.
        /// </summary>
        private static void OnNewFilteredData(NewContinuousDataEventArgs e)
        {
            if (NewFilteredDataEvent != null)
            {
                try
                {
                    NewFilteredDataEvent(null, e);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in Filtered Data Handler: {ex.Message}\n\n\n{ex}");
                }
            }
        }
        public static event NewBreathByBreathDataEventHandler NewBreathByBreathdataEvent;
        /// <summary>
        /// The static constructor subscribes AppendedWriteBreathByBreath here, so every breath row
        /// raised is also recorded.
        /// </summary>
        private static void OnNewBreathByBreathdataEvent(NewBreathByBreathDataEventArgs e)
        {
            if (NewBreathByBreathdataEvent != null)
                NewBreathByBreathdataEvent(null, e);
        }

        /// <summary>
        /// Each subscription object raises ChangeEvent; the handlers attached to it rewrite the
        /// matching file's header.
        /// </summary>
        public static ToProcessHandler FilterData => FilteredDataHandler.Subscriptions;
        public static ToProcessHandler BreathByBreathData => BreathByBreathDataHandler.Subscriptions;


        public static event EventHandler NewBreathSequence;


        /// <summary>
        /// Runs once, before DataHandler is first used. Any exception is logged and swallowed, so a
        /// failure early on leaves the later steps undone. For example, a missing header.rwa leaves
        /// RawBuffer and VarsForAnalysisList null and the events unwired.
        /// </summary>
        static DataHandler()
        {
            try
            {
                //Create empty files for writing
                SetUpWriteRaw();

                //Set up file headers when subscriptions are changed
                FilterData.ChangeEvent += SetUpWriteFiltered;
                BreathByBreathData.ChangeEvent += SetUpWriteBreathByBreath;

                //Listen to new data from relevant sources
                MainHandler.ASLLogger.Log("DataHandler", "Setting up data event.");
                FilteredDataHandler.NewDataEvent += HandleFilteredData;
                BreathByBreathDataHandler.NewDataEvent += HandleBreathByBreathData;
                
                //Handle incoming BreathByBreath data
                NewBreathByBreathdataEvent += AppendedWriteBreathByBreath;

                currentConversion = Settings.Conditions;

                // Starts at -1 so that the first breath number seen, even 0, counts as new and
                // gets an entry.
                CurrentBreathFileNum = -1;
                CurrentAnalogData = new ASLAnalogRawData();
                VarsForAnalysisList = new List<VarsForAnalysis>();
                RawBuffer = new List<RawData>();
                _endOfSim = false;
                
                
                MainHandler.BridgeClient.ManikinTypeChange += LLEAPConnector_ManikinTypeChange;

            }
            catch (Exception exception)
            { MainHandler.ASLLogger.Log("DataHandler", "Static constructor error " + exception.Message); }
        }
        private static string manikinType;
        /// <summary>
        /// Stores the manikin age string. CompensateTidalVolume applies its correction only while
        /// this equals "Adult", so no correction is made before this event first fires.
        /// </summary>
        private static void LLEAPConnector_ManikinTypeChange(object sender, EventArgs e)
        {
            manikinType = MainHandler.BridgeClient.ManikinAge;

            MainHandler.ASLLogger.Log("BreathbyBreath", "Manikin type is " + manikinType);
        }

        /// <summary>
        /// Overwrites data.rwa with a copy of header.rwa, so each run's raw rows start under that
        /// header. File.Copy throws if header.rwa is missing.
        /// </summary>
        public static bool SetUpWriteRaw()
        {
            File.Copy("ASLdata/header.rwa", "ASLdata/data.rwa", true);

            return true;
        }


        /// <summary>
        /// Truncates processed.rwa and writes two tab-terminated lines: the subscribed names, then
        /// their units, in DataInfo order. HandleFilteredData writes its columns in that same order
        /// so the rows line up with the header.
        /// </summary>
        public static void SetUpWriteFiltered(object sender, EventArgs e)
        {
            StreamWriter file = new StreamWriter("ASLdata/processed.rwa", false);

            string h = "";

            foreach (DataInfo di in FilterData.DataInfo)
            {
                h += di.Name + "\t";
            }
            file.WriteLine(h);

            h = "";

            foreach (DataInfo di in FilterData.DataInfo)
            {
                h += di.Unit + "\t";
            }
            file.WriteLine(h);

            file.Close();
        }

        /// <summary>
        /// Truncates BreathByBreath.rwa and writes a name line and a unit line from the
        /// breath-by-breath subscriptions. AppendedWriteBreathByBreath then appends one line per
        /// breath.
        /// </summary>
        public static void SetUpWriteBreathByBreath(object sender, EventArgs e)
        {
            StreamWriter file = new StreamWriter("ASLdata/BreathByBreath.rwa", false);

            string h = "";

            foreach (DataInfo di in BreathByBreathData.DataInfo)
            {
                h += di.Name + "\t";
            }
            file.WriteLine(h);

            h = "";

            foreach (DataInfo di in BreathByBreathData.DataInfo)
            {
                h += di.Unit + "\t";
            }
            file.WriteLine(h);

            file.Close();
        }

        /// <summary>
        /// Appends each row as one line of invariant-culture numbers, each followed by a tab; a row
        /// {0.5, 12} becomes "0.5\t12\t". The file is opened and closed on each call, and the
        /// method returns true whenever it finishes.
        /// </summary>
        public static bool AppendedWriteRaw(double[,] array)
        {
            int rows = array.GetLength(0);
            int columns = array.GetLength(1);
            StreamWriter file = new StreamWriter("ASLdata/data.rwa", true);

            string linestring;
            for (int i = 0; i < rows; i++)
            {
                linestring = "";
                for (int j = 0; j < columns; j++)
                {
                    linestring += array[i, j].ToString(CultureInfo.InvariantCulture) + "\t";
                }
                file.WriteLine(linestring);
            }
            file.Close();

            return true;
        }

        /// <summary>
        /// Uses the same line format as AppendedWriteRaw, appending to processed.rwa below the
        /// header written by SetUpWriteFiltered.
        /// </summary>
        public static bool AppendedWriteFiltered(double[,] array)
        {
            int rows = array.GetLength(0);
            int columns = array.GetLength(1);
            StreamWriter file = new StreamWriter("ASLdata/processed.rwa", true);

            string linestring;
            for (int i = 0; i < rows; i++)
            {
                linestring = "";
                for (int j = 0; j < columns; j++)
                {
                    linestring += array[i, j].ToString(CultureInfo.InvariantCulture) + "\t";
                }
                file.WriteLine(linestring);
            }
            file.Close();

            return true;
        }
        /// <summary>
        /// Scans the first Settings.BreathByBreathValues slots and keeps only those whose ToProcess
        /// flag is set, so e.DataArray needs at least that many entries. Each event writes exactly
        /// one line.
        /// </summary>
        public static void AppendedWriteBreathByBreath(object sender, NewBreathByBreathDataEventArgs e)
        {
            StreamWriter file = new StreamWriter("ASLdata/BreathByBreath.rwa", true);

            string linestring = "";
            for (int i = 0; i < Settings.BreathByBreathValues; i++)
            {
                if (BreathByBreathData.ToProcess[i])
                {
                    linestring += e.DataArray[i].ToString(CultureInfo.InvariantCulture) + "\t";
                }
            }
            file.WriteLine(linestring);
            file.Close();
        }
        /// <summary>
        /// Builds text rows by taking columns in OrderMap order. With DownSample it steps 16 rows,
        /// so 40 rows give rows 0, 16 and 32. Numbers use the current culture here, unlike the file
        /// writers.
        /// </summary>
        public static string ReorganizeData(double[,] Array, bool DownSample, byte[] OrderMap)
        {
            int rows = Array.GetLength(0);
            int columns = Array.GetLength(1);

            string StringOut = "";

            int increment;
            if (DownSample)
            {
                increment = 16;
            }
            else
            {
                increment = 1;
            }

            for (int i = 0; i < rows; i += increment)
            {
                foreach (Byte j in OrderMap)
                {
                    StringOut = StringOut + Array[i, j] + "\t";
                }
                StringOut += "\n";
            }

            return StringOut;
        }

        /// <summary>
        /// Formats one sample as a single line, with values in OrderMap order.
        /// </summary>
        public static string ReorganizeData(double[] Array, byte[] OrderMap)
        {
            string StringOut = "";

            foreach (Byte j in OrderMap)
            {
                StringOut = StringOut + Array[j] + "\t";
            }
            StringOut += "\n";

            return StringOut;
        }

        /// <summary>
        /// Steps Settings.SamplingRate / Settings.DisplayRate rows using integer division; with 512
        /// and 64 it would keep every 8th row. Values[j] selects column j, so Values must not be
        /// longer than the column count.
        /// </summary>
        public static string ReorganizeData(double[,] Array, bool[] Values)
        {
            int rows = Array.GetLength(0);
            int columns = Array.GetLength(1);

            string StringOut = "";

            int increment = Settings.SamplingRate / Settings.DisplayRate;

            for (int i = 0; i < rows; i += increment)
            {
                for (int j = 0; j < Values.Length; j++)
                {
                    if (Values[j])
                    {
                        StringOut += Array[i, j] + "\t";
                    }
                }
                StringOut += "\n";
            }

            return StringOut;
        }
        /// <summary>
        /// Reads only the first sample of each channel: rows 0 to 6 are O2, barometer, temperature,
        /// reference voltage, piston setting, Aux1 and Aux2. Null or empty input returns at once
        /// and leaves CurrentAnalogData unchanged. The method returns true in every case.
        /// </summary>
        public static bool HandleAnalogRawData(double[,] DataArray)
        {
            if (DataArray == null || DataArray.Length == 0)
            {
                MainHandler.ASLLogger.Log("DHA DEBUG", "SEEING EMPTY DATA");
                return true;
            }
            AnalogDataMutex.WaitOne();
            try
            {
                double STP_O2_percent = 101.33;
                double STP_Temp_C = 5.6;
                
                double MinimumBarometricPressure = 0;
                double BarometricPressureSlope = 5.515805824;
                double BarometricPressureOffset = 82.73708736;
                URef = DataArray[3, 0];
                // This is a linear scale: a reading of 3.0 gives 3.0 × 5.515805824 + 82.73708736 ≈
                // 99.28.
                BarometricPressure = (DataArray[1, 0] * BarometricPressureSlope) + BarometricPressureOffset;
                // Divides by the reference voltage before applying an offset and a negative slope.
                // A ratio of 0.738 gives (0.738 − 0.844368458) / −0.005294717 ≈ 20.09. A URef of 0
                // makes the division yield infinity or NaN rather than throwing.
                AmbientTemp = ((DataArray[2, 0] / URef - 0.844368458) / -0.005294717);
                

                CurrentAnalogData.BarometricPressure = BarometricPressure;
                // The MinimumBarometricPressure term is zero, leaving (101.33 − 5.6) × reading /
                // (5.6 + BarometricPressure) × 100. A reading of 0.2 with pressure 99.28 gives
                // about 18.26. This depends on BarometricPressure having been stored just above.
                CurrentAnalogData.O2 = (STP_O2_percent - STP_Temp_C) * DataArray[0, 0] / (STP_Temp_C + MinimumBarometricPressure / 10.133 + CurrentAnalogData.BarometricPressure) * 100;
                CurrentAnalogData.URef = DataArray[3, 0];
                CurrentAnalogData.AmbientTemperature = AmbientTemp;
                double OffsetCorrectionSlope = 10;
                double OffsetCorrectionOffset = 0;
                // Scales the reading by 10, so 3.7 becomes 37.
                CurrentAnalogData.PistonTemperatureSetting = DataArray[4, 0] * OffsetCorrectionSlope + OffsetCorrectionOffset;
                CurrentAnalogData.Aux1 = DataArray[5, 0];
                CurrentAnalogData.Aux2 = DataArray[6, 0];
            }
            catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("DHA DEBUG", $"Exiting with error {ex}");
            }

            // Placed after the catch, so the mutex is released even when a reading throws.
            AnalogDataMutex.ReleaseMutex();

            return true;
        }

        public static void Reset()
        {
            // Clears all per-run state. Because CurrentBreathFileNum returns to -1, the next run
            // adds an entry again for each breath number it sees, to an empty VarsForAnalysisList.
            postInit = true;
            _lastTime = 0;
            _lastVol = 0;
            minimaIdx = 0;
            CurrentBreathFileNum = -1;
            RawBuffer = new List<RawData>();
            VarsForAnalysisList = new List<VarsForAnalysis>();
            _endOfSim = false;
            Baseline = 0;
        }
        /// <summary>
        /// Processes the first NewValues rows of a sample-by-channel array whose columns follow
        /// HandleRawBatch: 0 time, 1 airway pressure, 4 and 5 chamber volumes, 6 total volume, 9
        /// breath number, 10 tidal volume. It changes column 10 in place before passing the array
        /// on. It returns true in every case, including after a logged exception.
        /// </summary>
        public static async Task<bool> HandleRawData(ushort NewValues, double[,] DataArray)
        {
            // Records the last step reached, so the logged exception shows where processing
            // stopped.
            var stat = 0;
            if (DataArray == null || NewValues == 0)
            {
                MainHandler.ASLLogger.Log("DH DEBUG", "SEEING EMPTY DATA");
                return true;
            }
            DataMutex.WaitOne();
            try
            {
                //Is this a new breath?
                for (var i = 0; i < NewValues; i++)
                {
                    stat = 1;
                    // Only a breath number above the highest seen adds an entry. With
                    // CurrentBreathFileNum 3, rows numbered 3, 3, 4, 4 add one entry, for breath
                    // 4. Lower or repeated numbers never add one. Lung parameters and the latest
                    // analog readings are taken when the breath's first sample arrives.
                    if (DataArray[i, 9] > CurrentBreathFileNum)
                    {
                        stat = 2;
                        VarsForAnalysisList.Add(new VarsForAnalysis()
                        {
                            BreathFileNum = (int)DataArray[i, 9],
                            Frequency = 2048,
                            RTracheaIn = ASLParameterManager.GetDouble("(lung_model)", "r_trachea_in"),
                            RTracheaOut = ASLParameterManager.GetDouble("(lung_model)", "r_trachea_out"),
                            RLeftIn = ASLParameterManager.GetDouble("(lung_model)", "r_left_in"),
                            RLeftOut = ASLParameterManager.GetDouble("(lung_model)", "r_left_out"),
                            RRightIn = ASLParameterManager.GetDouble("(lung_model)", "r_right_in"),
                            RRightOut = ASLParameterManager.GetDouble("(lung_model)", "r_right_out"),
                            CLeft = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1"),
                            CRight = ASLParameterManager.GetDouble("(lung_model)", "c_right_s0_a1"),
                            CLeftCompensated = ASLParameterManager.GetDouble("(lung_model)", "c_left_s0_a1"),
                            CRightCompensated = ASLParameterManager.GetDouble("(lung_model)", "c_right_s0_a1"),
                            GasTemp = CurrentAnalogData.AmbientTemperature,
                            CylinderTemp =
                                CurrentAnalogData.PistonTemperatureSetting,
                            Pbaro = CurrentAnalogData.BarometricPressure,
                            URC = ASLParameterManager.GetDouble("(lung_model)", "function_residual_capacity"),
                            SamplePeriod = 1.0 / 512,
                            SpontaneousBreath = true,
                            LungModel = 1,
                            CylinderDeadspace = ASLParameterManager.GetDouble("(parasitic_constants)", "cylinder_dead_space"),
                            Rconnector = 0,
                            Rtubing = 0,
                        });
                        CurrentBreathFileNum = DataArray[i, 9];
                    }
                }

                for (var i = 0; i < NewValues; i++)
                {
                    // Seeds tidal volume with total volume. When no volume minimum is known yet,
                    // GetTidalVolume leaves these rows untouched, so they keep this value.
                    DataArray[i, 10] = DataArray[i, 6];
                }
                // Built after the seeding, so RawBuffer keeps the seeded column-10 values rather
                // than the net volumes computed afterwards.
                var localData = new ASLRawData(NewValues, DataArray);
                stat = 3;
                RawBuffer.AddRange(localData.Data);
                stat = 4;
                // Searches the whole buffer, not just the new rows, so a breath that began in an
                // earlier batch can still be found; both volume thresholds are 2.
                var breathCount = await DataProcessor.FastParseBreath(
                    RawBuffer,
                    2, 
                    2, 
                    _endOfSim);
                // The order matters: the net volume from the last minimum is computed first, the
                // adult compensation is added to it, and only then does the array go to filtering,
                // the raw event and the file.
                GetTidalVolume(NewValues, DataArray);
                stat = 5;
                CompensateTidalVolume(NewValues, DataArray);
                stat = 6;
                FilteredDataHandler.DoFilterData(DataArray);
                OnNewRawData(new NewContinuousDataEventArgs(DataArray, NewValues));
                AppendedWriteRaw(DataArray);
                _processBreathData = breathCount > 0;
                stat = 7;
                // The buffer is converted from mL to L and analysed with every breath's
                // parameters. The sample period comes from the newest entry, which HandleRawData
                // always sets to 1/512 s.
                if (_processBreathData)
                {
                    // We got here when we found one or more breaths
                    var processedData = await CreateProcessedData.ProcessData(
                        data: await CreateProcessedData.ConvertmLtoL(buffer: RawBuffer),
                        varsForAnalysis: VarsForAnalysisList);
                    var indices = await DataProcessor.GetBreathIndices(
                        processedData: processedData.Data,
                        BreathStartVolThreshold: 2,
                        ExpStartVolumeThreshold: 2,
                        EffortStartThreshold: -0.1,
                        lastPoint: false,
                        samplePeriod: VarsForAnalysisList[VarsForAnalysisList.Count() - 1].SamplePeriod);
                    // Keeps RawBuffer from the last volume maximum onward, so the next parse
                    // starts inside the breath still in progress and the buffer does not grow
                    // without limit.
                    if (indices.VolMax.Count >= 1)
                    {
                        ShiftBuffer(indices.VolMax.ElementAt(indices.VolMax.Count() - 1));
                    }
                }
            }
            catch (Exception e)
            {
                ASLFileHandler.GlobalLogger.Log("DH DEBUG", "stat = " + stat + " -- Exception: " + e.Message + "\n\n" + e.StackTrace);
            }
            // Released after the catch, so an exception in any step still frees the mutex for the
            // next batch.
            DataMutex.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Routes already-processed data either to filtering or to breath-by-breath analysis, under
        /// DataMutex. Nothing runs unless the data and a non-empty varsForAnalysis are present.
        /// Exceptions are swallowed without logging, and the finally block releases the mutex.
        /// </summary>
        public static async Task<bool> HandleData(ASLProcessedData processedData, ASLBreathIndices indices, List<VarsForAnalysis> varsForAnalysis, IngMar.SDK.DTO.BreathByBreathDTO BBB = null, bool isFiltered = true)
        {
            DataMutex.WaitOne();
            try
            {
                if (processedData != null && processedData.Data != null && varsForAnalysis != null && varsForAnalysis.Count > 0)
                {
                    if (isFiltered)
                    {
                        FilteredDataHandler.DoFilterDataV1(processedData.Data);
                    }   
                    else
                    {
                        await BreathByBreathDataHandler.GetBreathByBreathData(processedData.Data, indices, varsForAnalysis.Last().SamplePeriod);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                DataMutex.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Sets column 10 to col4 + col5 minus the volume at the latest minimum, floored at 0. With
        /// 300 + 250 and a minimum of 100 this gives 450; with a minimum of 600 it gives 0. One
        /// known minimum serves all rows, and none leaves the rows as they are. An exception is
        /// logged, and rows not yet reached keep their seeded values.
        /// </summary>
        private static void GetTidalVolume(ushort NewValues, double[,] DataArray)
        {
            double NetVolumes = 0;
            try
            {
                if (DataProcessor.MinimumVolIndices.Count > 1)
                {
                    int minimaIndex = 0;
                    double minimaVolume = 0;

                    int i = 0;
                    while (i < NewValues)
                    {
                        // Walks forward through the minima so each sample is measured against the
                        // latest minimum at or before its time. For example, with minima at t=1.0
                        // s and t=3.5 s, a sample at t=2.0 s uses the first one and a sample at
                        // t=4.0 s uses the second. i only advances in the first branch, so the
                        // loop ends because minimaIndex stops at the last minimum.
                        if (minimaIndex == DataProcessor.MinimumVolIndices.Count - 1 || DataArray[i, 0] < RawBuffer[DataProcessor.MinimumVolIndices[minimaIndex + 1]].Time)
                        {
                            minimaVolume = RawBuffer[DataProcessor.MinimumVolIndices[minimaIndex]].TotalVolume;
                            // A negative volume at the minimum is treated as 0, so it cannot raise
                            // the tidal volume above col4 + col5.
                            if (minimaVolume < 0)
                            {
                                minimaVolume = 0;
                            }
                            // Set for each row, so after the loop BaseLineVolume holds the minimum
                            // used for the last row.
                            BreathByBreathDataHandler.BaseLineVolume = minimaVolume;
                            NetVolumes = DataArray[i, 4] + DataArray[i, 5] - minimaVolume;
                            DataArray[i, 10] = Math.Max(0, NetVolumes);
                            i++;
                        }
                        else
                        {
                            minimaIndex++;
                        }
                    }
                }
                else
                {
                    double minimaVolume = 0;
                    if (DataProcessor.MinimumVolIndices.Count > 0)
                    {
                        minimaVolume = RawBuffer[DataProcessor.MinimumVolIndices[DataProcessor.MinimumVolIndices.Count - 1]].TotalVolume;
                        if (minimaVolume < 0)
                        {
                            minimaVolume = 0;
                        }
                        BreathByBreathDataHandler.BaseLineVolume = minimaVolume;
                        for (var i = 0; i < NewValues; i++)
                        {
                            NetVolumes = DataArray[i, 4] + DataArray[i, 5] - minimaVolume;
                            DataArray[i, 10] = Math.Max(0, NetVolumes);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainHandler.ASLLogger.Log("Tidal Volume", "Error in TV " + e.Message + "\n" + e.StackTrace);
            }
        }
        /// <summary>
        /// Adds 0.707 × airway pressure / 1000 to column 10, only when a manikin is present, the
        /// stand-alone flag is not "1" and the type is "Adult". A pressure of 20 adds 0.01414, and
        /// negative pressures add nothing. It is called while HandleRawData already holds
        /// DataMutex.
        /// </summary>
        private static void CompensateTidalVolume(ushort NewValues, double[,] dataIn)
        {
            DataMutex.WaitOne();
            
            // && stops the evaluation when no manikin is present, so the INI module lookup runs
            // only when Settings.ManikinPresent is true.
            if (Settings.ManikinPresent && ((ConfigHandler)MainHandler.INIHandler).Modules["(_ini_computer)"].Variables["global_stand_alone_flag"].Value != "1")
            {
                if (manikinType == "Adult")
                {
                    for (var i = 0; i < NewValues; i++)
                    {
                        dataIn[i, 10] += 0.707 * Math.Max(0, dataIn[i, 1]) / 1000;
                    }
                }
            }
            DataMutex.ReleaseMutex();
        }
        /// <summary>
        /// Applies a pressure correction to the measured, cumulative and tidal volume columns, then
        /// scales them by the factor for Settings.Conditions. Element 0 of VarsForAnalysisList is
        /// read, so at least one breath entry must exist.
        /// </summary>
        public static void CalculateVolumeAsMeasured(ushort NewValues, double[,] DataArray)
        {
            int airwayPressureChannel = 1;
            int cumCflowChannel = 4;
            int cumAirwayMeasChannel = 5;
            int airwayMeasChannel = 6;
            int tidalVolume = 10;
            VarsForAnalysis varsForAnalysis_ = VarsForAnalysisList[0];
            double URC = Convert.ToDouble(ASLParameterManager.GetVariable("(lung_model)",
                "function_residual_capacity").Value, CultureInfo.InvariantCulture);
            double CylinderDeadSpace = Convert.ToDouble(ASLParameterManager.GetVariable("(parasitic_constants)",
                "cylinder_dead_space").Value, CultureInfo.InvariantCulture);

            // A pressure of 100 kPa becomes about 1019.7 cmH2O, which matches the cmH2O airway
            // pressure in column 1.
            double Pbaro = CurrentAnalogData.BarometricPressure * 10.19716213;    //Barometric pressure in cm H2O (from kPa)
            for (var i = 0; i < NewValues; i++)
            {
                var QawM =
                    DataArray[i, airwayMeasChannel] /
                    1000.0; //Airway measured volume (L)
                var Qaccw = DataArray[i, tidalVolume] / 1000.0; //Accumulated tidal volume for most recent inspiration (L)
                var airwayPressure = DataArray[i, airwayPressureChannel];
                // Computes the extra volume from compressing the gas in the airway, the residual
                // capacity and the dead space. With 20 cmH2O, 1019.7, 0.5 L, 2.0 L and 0.1 L this
                // gives about 0.051 L.
                var PB1 = airwayPressure / Pbaro * (QawM + URC + CylinderDeadSpace);
                // Rows with no measured airway volume are skipped, because the split on the lines
                // below divides by QawM.
                if (QawM != 0)
                {
                    DataArray[i, airwayMeasChannel] = (QawM + PB1) * 1000;
                    // Splits PB1 between the two cumulative channels by the col4 share of QawM.
                    // QahCum and QahCon together add up to PB1.
                    double QahCum = DataArray[i, cumCflowChannel] / 1000 / QawM * PB1;
                    double QahCon = PB1 - QahCum;
                    DataArray[i, cumCflowChannel] = (DataArray[i, cumCflowChannel] / 1000 + QahCum) * 1000;
                    DataArray[i, cumAirwayMeasChannel] = (DataArray[i, cumAirwayMeasChannel] / 1000 + QahCon) * 1000;
                }
                if (Qaccw != 0)
                {
                    DataArray[i, tidalVolume] = (Qaccw + PB1) * 1000;
                }
            }

            var conversionArray = new double[NewValues];
            // Under AM the volumes stay as measured. Every other listed condition builds one
            // factor per row and multiplies it in.
            if (Settings.Conditions != (ushort)Settings.ConditionsEnum.AM)
            {
                switch (Settings.Conditions)
                {
                    case (ushort)Settings.ConditionsEnum.BTPS:
                        conversionArray = GetBTPSFactorArray(NewValues, DataArray);
                        break;
                    case (ushort)Settings.ConditionsEnum.STPD:
                        conversionArray = GetSTPDFactorArray(NewValues, DataArray);
                        break;
                    case (ushort)Settings.ConditionsEnum.SPD_T20:
                        conversionArray = GetSPD_T20FactorArray(NewValues, DataArray);
                        break;
                    case (ushort)Settings.ConditionsEnum.ATPD:
                        conversionArray = GetATPDFactorArray(NewValues, DataArray);
                        break;
                }

                ApplyConversion(conversionArray, DataArray);
            }
        }
        /// <summary>
        /// The factor is (airway pressure in mmHg + Pbaro) / (Pbaro − 47) × 310.15 / gas
        /// temperature. With 100 kPa (750.06 mmHg), zero airway pressure and 20 °C it is 1.0669 ×
        /// 1.0580 ≈ 1.129. Parameters change at each row whose breath number differs from the
        /// current entry.
        /// </summary>
        public static double[] GetBTPSFactorArray(ushort NewValues, double[,] DataArray)
        {
            double[] ReturnArray = new double[NewValues];
            int airwayPressureChannel = 1;

            //Current conversion condition is BTPS
            VarsForAnalysis VarsForAnalysis = VarsForAnalysisList[0];

            double Pbaro = VarsForAnalysis.Pbaro * 7.500615613;//From kPa to mmHg
            double zeroDeg = 273.15;
            double bodyTemp = 310.15;
            double waterVaporPres = 47;

            double gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
            int i = 0;


            while (i < NewValues)
            {

                if (DataArray[i, 9] != VarsForAnalysis.BreathFileNum)
                {
                    VarsForAnalysis = VarsForAnalysisList.First(x => x.BreathFileNum == DataArray[i, 9]);

                    Pbaro = VarsForAnalysis.Pbaro * 7.500615613;
                    gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
                }
                // 0.73555912101 converts cmH2O to mmHg, so 20 cmH2O adds about 14.71 mmHg.
                ReturnArray[i] = ((DataArray[i, airwayPressureChannel] * 0.73555912101 + Pbaro) / (Pbaro - waterVaporPres)) * (bodyTemp / gasTemp);
                i++;

            }
            return ReturnArray;


        }
        /// <summary>
        /// The factor is (airway pressure in mmHg + Pbaro) × 273.15 / (gas temperature × 760). At
        /// 750.06 mmHg, zero airway pressure and 20 °C it gives 204879 / 222794 ≈ 0.920.
        /// </summary>
        public static double[] GetSTPDFactorArray(ushort NewValues, double[,] DataArray)
        {
            double[] ReturnArray = new double[NewValues];
            int airwayPressureChannel = 1;

            //Current conversion condition is STPD
            VarsForAnalysis VarsForAnalysis = VarsForAnalysisList[0];

            double Pbaro = VarsForAnalysis.Pbaro * 7.500615613;//From kPa to mmHg
            double zeroDeg = 273.15;
            double gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
            double standardPressure = 760;

            int i = 0;


            while (i < NewValues)
            {

                if (DataArray[i, 9] != VarsForAnalysis.BreathFileNum)
                {
                    VarsForAnalysis = VarsForAnalysisList.First(x => x.BreathFileNum == DataArray[i, 9]);

                    Pbaro = VarsForAnalysis.Pbaro * 7.500615613;
                    gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
                }

                ReturnArray[i] = (DataArray[i, airwayPressureChannel] * 0.73555912101 + Pbaro) * zeroDeg / (gasTemp * standardPressure);
                i++;

            }
            return ReturnArray;
        }
        /// <summary>
        /// Same as STPD, but 293.15 K replaces 273.15 K in the numerator. Gas at 20 °C and 750.06
        /// mmHg then gives 750.06 / 760 ≈ 0.987.
        /// </summary>
        public static double[] GetSPD_T20FactorArray(ushort NewValues, double[,] DataArray)
        {
            double[] ReturnArray = new double[NewValues];
            int airwayPressureChannel = 1;

            //Current conversion condition is STPD @20C
            VarsForAnalysis VarsForAnalysis = VarsForAnalysisList[0];

            double Pbaro = VarsForAnalysis.Pbaro * 7.500615613;//From kPa to mmHg
            double zeroDeg = 273.15;
            double standardTemp = 20 + zeroDeg;
            double standardPressure = 760;

            double gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
            int i = 0;


            while (i < NewValues)
            {

                if (DataArray[i, 9] != VarsForAnalysis.BreathFileNum)
                {
                    VarsForAnalysis = VarsForAnalysisList.First(x => x.BreathFileNum == DataArray[i, 9]);

                    Pbaro = VarsForAnalysis.Pbaro * 7.500615613;
                    gasTemp = VarsForAnalysis.GasTemp + zeroDeg;
                }

                ReturnArray[i] = (DataArray[i, airwayPressureChannel] * 0.73555912101 + Pbaro) * standardTemp / (gasTemp * standardPressure);
                i++;

            }

            return ReturnArray;
        }

        /// <summary>
        /// Depends on pressure only, not on temperature. Airway pressure of 20 cmH2O at 750.06 mmHg
        /// gives (14.71 + 750.06) / 750.06 ≈ 1.020.
        /// </summary>
        public static double[] GetATPDFactorArray(ushort NewValues, double[,] DataArray)
        {
            double[] ReturnArray = new double[NewValues];
            int airwayPressureChannel = 1;

            //Current conversion condition is ATPD
            VarsForAnalysis VarsForAnalysis = VarsForAnalysisList[0];

            double Pbaro = VarsForAnalysis.Pbaro * 7.500615613;//From kPa to mmHg


            int i = 0;


            while (i < NewValues)
            {

                if (DataArray[i, 9] != VarsForAnalysis.BreathFileNum)
                {
                    VarsForAnalysis = VarsForAnalysisList.First(x => x.BreathFileNum == DataArray[i, 9]);

                    Pbaro = VarsForAnalysis.Pbaro * 7.500615613;
                }

                ReturnArray[i] = (DataArray[i, airwayPressureChannel] * 0.73555912101 + Pbaro) / Pbaro;
                i++;

            }

            return ReturnArray;
        }

        /// <summary>
        /// Scales the total, both cumulative volume columns and tidal volume in place, row by row,
        /// by the factor with the same index.
        /// </summary>
        public static void ApplyConversion(double[] conversionArray, double[,] DataArray)
        {
            int totalmlCond = 6;
            int cumFlowCond = 4;
            int cumVolumeCond = 5;
            int TvCond = 10;

            // Converts the rows that have a factor: the factor arrays are sized NewValues, and
            // DataArray may hold more rows than that.
            for (int i = 0; i < conversionArray.Length; i++)
            {
                DataArray[i, totalmlCond] = DataArray[i, totalmlCond] * conversionArray[i];
                DataArray[i, cumFlowCond] = DataArray[i, cumFlowCond] * conversionArray[i];
                DataArray[i, cumVolumeCond] = DataArray[i, cumVolumeCond] * conversionArray[i];
                DataArray[i, TvCond] = DataArray[i, TvCond] * conversionArray[i];
            }
        }

        /// <summary>
        /// Keeps the samples from volMaxIndex to the end; an index equal to the count leaves the
        /// buffer empty. An index beyond the count makes the array size negative, which is caught
        /// and logged with the buffer left as it was.
        /// </summary>
        private static void ShiftBuffer(int volMaxIndex)
        {
            try
            {
                var keepLastBreath = new RawData[RawBuffer.Count() - volMaxIndex];
                Array.Copy(RawBuffer.ToArray(), volMaxIndex, keepLastBreath, 0, keepLastBreath.Length);
                RawBuffer = keepLastBreath.ToList();
            }
            catch
            {
                MainHandler.ASLLogger.Log("DataHandler", "Error shifting buffer! buffer length: " + RawBuffer.Count() + " volMaxIndex: " + volMaxIndex);
            }
        }

        //Events broadcast to subscriptions by models
        public static void HandleFilteredData(object sender, NewContinuousDataEventArgs e)
        {
            OnNewFilteredData(e);
            // The recording holds the subscribed columns, in the order its header names them.
            var columns = FilterData.DataInfo.Select(di => di.ValueNumber).ToArray();
            var rows = new double[e.DataArray.GetLength(0), columns.Length];
            for (int i = 0; i < rows.GetLength(0); i++)
                for (int j = 0; j < columns.Length; j++)
                    rows[i, j] = e.DataArray[i, columns[j]];
            AppendedWriteFiltered(rows);
        }

        /// <summary>
        /// Hands a batch of device samples to the raw subscribers and the raw recording, one row
        /// per sample in Settings.RawEnum order.
        /// </summary>
        public static void HandleRawBatch(List<RawData> batch)
        {
            // Each row below holds 14 values, so Settings.RawValues must be at least 14. The
            // column order is the one HandleRawData and the conversion methods index by number.
            var rows = new double[batch.Count, Settings.RawValues];
            for (int i = 0; i < batch.Count; i++)
            {
                var d = batch[i];
                double[] row = { d.Time, d.AirwayPressure, d.MusclePressure, d.TrachealPressure, d.Chamber1Volume, d.Chamber2Volume,
                    d.TotalVolume, d.Chamber1Pressure, d.Chamber2Pressure, d.BreathFileNumber, d.TidalVolume, d.Aux1, d.Aux2, d.OxygenSensor };
                for (int j = 0; j < row.Length; j++)
                    rows[i, j] = row[j];
            }
            // The cast to ushort wraps for a batch of more than 65535 samples, so NewValues would
            // then understate the rows.
            OnNewRawData(new NewContinuousDataEventArgs(rows, (ushort)batch.Count));
            AppendedWriteRaw(rows);
        }
        public static void HandleBreathByBreathData(object sender, NewBreathByBreathDataEventArgs e)
        {
            OnNewBreathByBreathdataEvent(e);
        }
    }

    /// <summary>
    /// Stores the caller's array reference, not a copy. A subscriber that changes it changes the
    /// array HandleRawData goes on to write to data.rwa.
    /// </summary>
    public class NewContinuousDataEventArgs : EventArgs
    {
        private readonly double[,] data_array;
        private readonly ushort new_values;
        public NewContinuousDataEventArgs(double[,] DataArray, ushort NewValues)
        {
            data_array = DataArray;
            new_values = NewValues;
        }

        public double[,] DataArray => data_array;

        public ushort NewValues => new_values;
    }
    /// <summary>
    /// Carries one breath's values, indexed by breath-by-breath slot, which
    /// AppendedWriteBreathByBreath filters by ToProcess.
    /// </summary>
    public class NewBreathByBreathDataEventArgs : EventArgs
    {
        private readonly double[] data_array;
        public NewBreathByBreathDataEventArgs(double[] DataArray)
        {
            data_array = DataArray;
        }

        public double[] DataArray => data_array;
    }
}
