/*
 * Turns ventilator samples into per-breath values such as plateau pressure, breath rate, I:E
 * ratio, inspired volume, PEEP and PIP. The values go into one static array indexed by
 * BreathByBreathDataID and are published through NewDataEvent. GetBreathByBreathData walks breaths
 * already delimited by ASLBreathIndices over a list of processed samples. SendBreathByBreath
 * copies values out of mechanics DTOs. DoBreathByBreathData runs its own inspiration/expiration
 * state machine over a sample matrix. All state is static and shared by these paths; the batch
 * helpers read per-breath fields (_i, _data, _indices, _inspTime and the like) that
 * GetBreathByBreathData sets before calling them, and Subscriptions decides whether the streaming
 * path does any work.
 */
using ASLConnector;
using static ASLConnector.DataHandler;
using IngMar.SDK.DataModels.ASLData;
using IngMar.SDK.DTO;
using ASLConnector.Models;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace ASLConnector
{
    /// <summary>
    /// Holds only static members, so every caller shares one set of phase flags, buffers and output
    /// slots; ResetBreathByBreath and FullReset clear them.
    /// </summary>
    public class BreathByBreathDataHandler
    {
        /// <summary>
        /// MainHandler for breath-by-breath data
        /// </summary>
        private static ToProcessHandler subscriptions = new ToProcessHandler((byte)IngMar.SDK.Constants.BreathByBreathDataID.Count, Settings.BreathByBreathDataInfo);
        /// <summary>
        /// Phase flag for DoBreathByBreathData: true while rows are treated as inspiration, false
        /// during expiration; a breath is completed and published when it flips back to true.
        /// </summary>
        private static bool inspiration = true;
        private static bool expiration = false;
        private static bool checkPause = true;
        private static bool pause = false;
        /// <summary>
        /// Flow of the previous row, so the zero-flow branch can require two consecutive samples
        /// inside the flow threshold.
        /// </summary>
        private static double last_flow = 0;
        /// <summary>
        /// Time of the last breath start seen by DoBreathByBreathData; it is 0 after FullReset, so
        /// the first rate after a reset is measured from time 0.
        /// </summary>
        private static double last_inspiration = 0;
        private static double last_expiration = 0;
        /// <summary>
        /// Output slots indexed by BreathByBreathDataID. The streaming path also uses some slots as
        /// running values during a breath; for example RR first holds the inspiratory duration and
        /// is divided by the expiratory duration at breath end.
        /// </summary>
        private static double[] breath_by_breath = new double[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Count];
        /// <summary>
        /// Gate for DoBreathByBreathData; true when any entry of subscriptions.ToProcess is true,
        /// as set by BreathByBreathDependencies and FullReset.
        /// </summary>
        private static bool computation_needed = false;
        private static int bbb_avg_count = 0;
        /// <summary>
        /// Times (Time column) of the last inspiration start and the last expiration start; their
        /// differences give the phase durations for the I:E ratio.
        /// </summary>
        private static double insp_time = 0;
        private static double exp_time = 0;
        /// <summary>
        /// Volume at the latest expiratory row, clamped to 0 or more; tidal volume is measured from
        /// it up to maxVol.
        /// </summary>
        private static double baselineVol = 0;
        /// <summary>
        /// Largest V value seen since the last published breath, together with the airway pressure
        /// of that same row.
        /// </summary>
        private static double maxVol = 0;
        private static double pressureAtMaxVol = 0;
        /// <summary>
        /// Compensated pressure of the current row and its maximum during inspiration; the maximum
        /// replaces PIP only on emulated devices.
        /// </summary>
        private static double compensatedPressure = 0;
        private static double compensatedPressurePIP = 0;
        private static double origPIP = 0;
        /// <summary>
        /// Prefilled with maxFlowFIFOSize zeros by the static constructor, so FilterFlow averages
        /// over a constant length from the first sample on.
        /// </summary>
        private static Queue<double> flow_fifo = new Queue<double>(); /**< FIFO to use for Low Pass Flow Filter*/
        private static double maxFlowFIFOSize = Settings.FlowFIFOSize; /**< Max size of the FIFO to use for Low Pass Flow Filter*/
        /// <summary>
        /// Recent flows per phase; CheckIfInspiration and CheckIfExpiration look at their last five
        /// entries to decide when a phase ends.
        /// </summary>
        private static Queue<double> insp_flow_buffer = new Queue<double>();
        private static Queue<double> exp_flow_buffer = new Queue<double>();
        private static Queue<double> zero_flow_buffer = new Queue<double>();
        /// <summary>
        /// Sliding window of the most recent expiratory airway pressures, averaged into PEEP when a
        /// breath ends.
        /// </summary>
        private static Queue<double> airwayPressQueue = new Queue<double>();
        /// <summary>
        /// Samples in 50 ms: 0.05 divided by the sample period, rounded up; e.g. a period of 0.002
        /// s gives 25.
        /// </summary>
        private static int maxAirwayPressQueueCount = (int)Math.Ceiling(.05/(1/Settings.SamplingRate));
        /// <summary>
        /// Age group last reported by the bridge; it starts as "Adult" until ManikinTypeChange
        /// fires.
        /// </summary>
        private static string manikinType = "Adult";
        /// <summary>
        /// Working state of the breath GetBreathByBreathData is handling. _i is the breath position
        /// in every list of _indices, the phase lengths are sample counts, and the helper methods
        /// read these fields instead of taking parameters. SendBreathByBreath also advances _i for
        /// GetPIP.
        /// </summary>
        private static double _samplePeriod;
        private static int _i;
        private static List<ProcessedData> _data;
        private static ASLBreathIndices _indices;
        private static int _inspTime;
        private static double _expTime;
        private static int _peakVolIndex;
        private static int _breathPeriod;
        private static BreathType _breathType;
        private static int _timeForPEEPCalc;
        private static int _pauseTime;
        /// <summary>
        /// Plateau pressure produced as a side result of GetPauseTimeAndPplat; it is 0 when no
        /// plateau is found.
        /// </summary>
        private static double _pPlat = 0;
        /// <summary>
        /// Held for the whole of GetBreathByBreathData, so two batch calls cannot interleave on the
        /// shared working fields.
        /// </summary>
        private static System.Threading.Mutex DataMutex = new System.Threading.Mutex();
        /// <summary>
        /// Raised with a null sender; the arguments carry the breath-by-breath array.
        /// </summary>
        public static event NewBreathByBreathDataEventHandler? NewDataEvent;
        /// <summary>
        /// Counts pause-time failures so the full volume trace is logged only on the first of every
        /// eleven failures.
        /// </summary>
        private static int advCount = 0;
        public enum BreathType
        {
            MECHANICAL,
            SPONTANEOUS
        }
        private static void OnNewData(NewBreathByBreathDataEventArgs e)
        {
            if (NewDataEvent != null) NewDataEvent(null, e);
        }
        /// <summary>
        /// MainHandler to use to enable/disable the computation of breath-by-breath data
        /// </summary>
        public static ToProcessHandler Subscriptions
        {
            get { return subscriptions; }
        }
        /// <summary>
        /// Clamps to zero or more on both set and get, so a negative volume reads back as 0.
        /// </summary>
        public static double BaseLineVolume
        {
            get { return Math.Max(baselineVol, 0); }
            set { baselineVol = Math.Max(value, 0); }
        }
        private static double _pip = 0;
        /// <summary>
        /// Runs before the class is first used. It wires subscription changes to
        /// BreathByBreathDependencies, prefills the flow FIFO and listens for manikin changes on
        /// the bridge client.
        /// </summary>
        static BreathByBreathDataHandler()
        {
            subscriptions.ChangeEvent += BreathByBreathDependencies; // Add handler for a change event (when a client wants a data)
            for (int i = 0; i < maxFlowFIFOSize; i++)
            {
                flow_fifo.Enqueue(0);
            }

            // Load Manikin Type if the event fires
            MainHandler.BridgeClient.ManikinTypeChange += LLEAPConnector_ManikinTypeChange;
        }

        /// <summary>
        /// Takes the age group ("Adult", "Baby", ...) of the manikin the bridge reports.
        /// </summary>
        private static void LLEAPConnector_ManikinTypeChange(object? sender, EventArgs e)
        {
            manikinType = MainHandler.BridgeClient.ManikinAge;
            MainHandler.ASLLogger.Log("BreathbyBreath", "Manikin type is " + manikinType, null);
        }

        /// <summary>
        /// Processes every breath in indices: breath _i spans StartInsp to EndExp, with StartExp as
        /// the phase boundary and VolMax as the volume peak, all as sample positions in data. For
        /// each breath it fills breath_by_breath, raises NewDataEvent and zeroes the array. The
        /// method contains no await, so it runs to completion on the calling thread, which keeps
        /// the Mutex acquire and release on one thread as Mutex requires.
        /// </summary>
        public static async Task GetBreathByBreathData(List<ProcessedData> data, ASLBreathIndices indices, double samplePeriod)
        {

            DataMutex.WaitOne();
            try
            {

                _samplePeriod = samplePeriod;

                _data = data;
                _indices = indices;

                // The breath count is taken from EndExp; the other index lists are read at the
                // same _i and must be at least as long.
                _i = 0;
                while (_i < _indices.EndExp.Count)
                {
                    // Lengths in samples; e.g. StartInsp 100, StartExp 250 and EndExp 500 give
                    // _inspTime 150, _expTime 250 and _breathPeriod 400.
                    _inspTime = _indices.StartExp[_i] - _indices.StartInsp[_i];
                    _expTime = _indices.EndExp[_i] - _indices.StartExp[_i];
                    _peakVolIndex = _indices.VolMax[_i];
                    _breathPeriod = _indices.EndExp[_i] - _indices.StartInsp[_i];

                    // These copies run outside the per-breath try, so a breath whose range exceeds
                    // the data throws to the outer catch and ends processing of all later breaths.
                    double[] airwayPressures = data.Select(x => x.AirwayPressure).ToArray();
                    double[] airwayPressureVals = new double[_breathPeriod];
                    Array.Copy(airwayPressures, _indices.StartInsp[_i], airwayPressureVals, 0, _breathPeriod);

                    double[] musclePressures = data.Select(x => x.MusclePressure).ToArray();
                    double[] totalVolVals = data.Select(x => x.TotalVolume).ToArray();
                    double[] totalFlowVals = data.Select(x => x.TotalFlow).ToArray();
                    // A failure anywhere in this block is logged and the breath is skipped without
                    // raising NewDataEvent; the loop then goes on with the next breath.
                    try
                    {
                        _breathType = GetBreathType(musclePressures);
                        _timeForPEEPCalc = GetTimeForPEEPCalc(musclePressures);
                        try
                        {
                            // When the plateau search throws, the exception is logged and the
                            // pause time falls back to 1 sample.
                            _pauseTime = GetPauseTimeAndPplat(totalVolVals, musclePressures, airwayPressures, _indices.StartInsp[_i], _inspTime);
                        }
                        catch (Exception ex) {
                            MainHandler.ASLLogger.Log("BBB DEBUG", "Pause Time " + ex.Message + "\n" + ex.StackTrace, null);
                            // Dumps the volume trace when advCount is 0; the counter runs to 11
                            // and wraps, so traces are logged on failures 1, 12, 23 and so on.
                            if (advCount == 0)
                            {
                                MainHandler.ASLLogger.Log("Advanced Data", "totalVolVals: " + string.Join(",", totalVolVals), null);
                            }
                            advCount++;
                            if (advCount > 10)
                            {
                                advCount = 0;
                            }
                            _pauseTime = 1;
                        }
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pplat] = _pPlat;

                        // Rate and ratio come from sample counts times _samplePeriod; RR holds
                        // inspiratory time over expiratory time, and a zero-length expiration
                        // gives Infinity or NaN rather than an exception.
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.F] = GetBreathRate();
                        double iTime = GetITime();
                        double eTime = GetETime();
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.RR] = iTime / eTime;
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp] = GetInspVt();
                        // Adds the manikin volume term from the airway pressure at the volume
                        // peak; the term is 0 when no manikin is present.
                        double additionalTidalVolume = GetAdditionalTidalVolume(data[indices.VolMax[_i]].AirwayPressure);
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp] += additionalTidalVolume;
                        // airwayPressures is the whole trace, so GetPEEP and GetPIP work with
                        // absolute sample positions from _indices.
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PEEP] = GetPEEP(airwayPressures);
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP] = GetPIP(airwayPressures, totalFlowVals, indices);
                        breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.BaseLineVolume] = baselineVol;
                        // Subscribers receive the shared array itself, and the next line zeroes it
                        // as soon as the handlers return.
                        OnNewData(new NewBreathByBreathDataEventArgs(breath_by_breath));
                        ResetBreathByBreath();
                    }
                    catch (Exception ex) {
                        MainHandler.ASLLogger.Log("BBB DEBUG", "Main error " + ex.Message + "\n" + ex.StackTrace, null);
                    }
                    _i++;
                }
            }
            catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("BBB DEBUG", "Secondary error " + ex.Message + "\n" + ex.StackTrace, null);
            }
            // Reached after both catch blocks, so the mutex is released however the loop ends.
            DataMutex.ReleaseMutex();
        }
        /// <summary>
        /// Mechanics entries are read by fixed position: 0 plateau, 1 rate, 2 and 3 the two phase
        /// times used for the ratio, 5 volume, 8 PEEP. The DTOs follow the breaths of indices in
        /// order, so GetPIP reads breath _i of indices for the _i-th DTO.
        /// </summary>
        public static void SendBreathByBreath(List<ProcessedData> processedData, List<BreathByBreathDTO> breathByBreathData, ASLBreathIndices indices)
        {
            _i = 0;
            foreach (BreathByBreathDTO bbb in breathByBreathData)
            {
                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pplat] = Convert.ToDouble(bbb.Mechanics[0].Value);

                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.F] = Convert.ToDouble(bbb.Mechanics[1].Value);
                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.RR] = Convert.ToDouble(bbb.Mechanics[2].Value) / Convert.ToDouble(bbb.Mechanics[3].Value);
                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp] = Convert.ToDouble(bbb.Mechanics[5].Value);
                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PEEP] = Convert.ToDouble(bbb.Mechanics[8].Value);
                // The pressure and flow traces are rebuilt from processedData for every DTO. If
                // indices has fewer breaths than there are DTOs, GetPIP throws, and this method
                // has no catch.
                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP] = GetPIP(processedData.Select(x => x.AirwayPressure).ToArray(),
                processedData.Select(x => x.TotalFlow).ToArray(), indices);
                OnNewData(new NewBreathByBreathDataEventArgs(breath_by_breath));
                ResetBreathByBreath();
                _i++;
            }
        }

        /// <summary>
        /// Classifies breath _i from the muscle-pressure trace starting at the patient-effort
        /// position. Any exception inside the try ends in MECHANICAL, but the read of that position
        /// in the first check is outside the try.
        /// </summary>
        private static BreathType GetBreathType(double[] MusclePressure)
        {
            // A negative effort position is treated as no effort, so the breath counts as
            // mechanical.
            if (_indices.StartPatInspEffort[_i] < 0)
            {
                return BreathType.MECHANICAL;
            }
            try
            {
                if (_inspTime < 1)
                {
                    return BreathType.MECHANICAL;
                }
                else
                {
                    double[] patAndL = new double[_inspTime];
                    // A breath whose inspiration runs past the end of the muscle-pressure trace
                    // is classified as mechanical.
                    if (MusclePressure.Length - _indices.StartPatInspEffort[_i] < _inspTime)
                    {
                        return BreathType.MECHANICAL;
                    }
                    Array.Copy(MusclePressure, _indices.StartPatInspEffort[_i], patAndL, 0, _inspTime);
                    // Counts how many samples of the effort window are negative; only that count
                    // is used below.
                    int count = 0;
                    for (int i = 0; i < _inspTime; i++)
                    {
                        if (patAndL[i] < 0)
                        {
                            count++;
                        }
                    }
                    // Takes the first count samples from the effort start, not the negative
                    // samples themselves; e.g. the window -1, 2, -1.2 gives count 2 and keeps -1
                    // and 2.
                    patAndL = new double[count];
                    Array.Copy(MusclePressure, _indices.StartPatInspEffort[_i], patAndL, 0, count);
                    if (patAndL.Length != 0)
                    {
                        List<double> patAndLList = patAndL.ToList();
                        double mean = patAndLList.Average();
                        double sumOfSquaresOfDifferences = patAndLList.Sum(x => Math.Pow(x - mean, 2));
                        // Sample standard deviation. With a single sample this is 0/0, which is
                        // NaN, and the test below is then false, so one sample always gives
                        // MECHANICAL.
                        double sd = Math.Sqrt(sumOfSquaresOfDifferences / (patAndLList.Count - 1));
                        // Spontaneous when twice the mean plus the deviation stays negative; e.g.
                        // -1, -1.2, -0.8 has mean -1 and deviation 0.2, giving -1.8.
                        if ((mean * 2 + sd) < 0)
                        {
                            return BreathType.SPONTANEOUS;
                        }
                        return BreathType.MECHANICAL;
                    }
                    return BreathType.MECHANICAL;
                }
            }
            catch
            {
                return BreathType.MECHANICAL;
            }
        }

        //SpontaneousPEEP is an indicator of end of exp based on pat and l
        private static int GetTimeForPEEPCalc(double[] musclePressure)
        {
            // For spontaneous breaths, walks back from EndExp while muscle pressure stays below
            // -0.1 and the index is still after StartExp, and returns the first index that breaks
            // either condition. For example, EndExp 1000 with samples 999 and 998 at -0.3 and 997
            // at 0 returns 997. Mechanical breaths use EndExp itself.
            if (_breathType == BreathType.SPONTANEOUS)
            {
                int i = _indices.EndExp[_i];//end of exp
                bool isStartOfExp = false;
                bool isPressureBelowThreshold = false;
                do
                {
                    i--;
                    if (i > _indices.StartExp[_i])
                    {
                        isStartOfExp = false;
                    }
                    else
                    {
                        isStartOfExp = true;
                    }
                    if (musclePressure[i] < -.1)
                    {
                        isPressureBelowThreshold = true;
                    }
                    else
                    {
                        isPressureBelowThreshold = false;
                    }
                } while (!isStartOfExp && isPressureBelowThreshold);
                return i;
            }
            return _indices.EndExp[_i];
        }

        private static int GetPauseTimeAndPplat(double[] TotalVolume, double[] MusclePressure, double[] AirwayPressure, int StartInsp, int InspTime) //pause time in samples for following subslice
        {
            // Volume over InspTime+1 samples from StartInsp, that is the inspiratory phase plus
            // the first expiratory sample.
            double[] totalVol = new double[InspTime + 1];
            Array.Copy(TotalVolume, StartInsp, totalVol, 0, totalVol.Length);
            int[] compareVol = new int[totalVol.Length];
            int[] compareVolPlus1 = new int[totalVol.Length];
            List<double> totalVolList = totalVol.ToList();
            double totalVolMax = totalVolList.Max();
            // Marks samples at or above 95% of the phase's peak volume. compareVolPlus1[i] is the
            // mark of sample i-1, and entry 0 wraps around to the last sample.
            double highVolume = 0.95 * totalVolMax;
            if (totalVol[totalVol.Length - 1] >= highVolume)
            {
                compareVol[totalVol.Length - 1] = 1;
                compareVolPlus1[0] = 1;
            }
            else
            {
                compareVol[totalVol.Length - 1] = 0;
                compareVolPlus1[0] = 0;
            }
            for (int i = 0; i < totalVol.Length - 1; i++)
            {
                if (totalVol[i] >= highVolume)
                {
                    compareVol[i] = 1;
                    compareVolPlus1[i + 1] = 1;
                }
                else
                {
                    compareVol[i] = 0;
                    compareVolPlus1[i + 1] = 0;
                }
            }

            // Finds the first sample that is marked while its predecessor is not, where volume
            // first rises into the top 5%; e.g. volumes 0, 50, 96, 100, 98 with peak 100 give
            // index 2. If no sample has an unmarked predecessor, the plateau is 0.
            int startPauseIndex = 0;
            bool isIndexFound = false;
            for (int i = 0; i < compareVol.Length; i++)
            {
                if (compareVol[i] - compareVolPlus1[i] == 1)
                {
                    isIndexFound = true;
                    startPauseIndex = i;
                    break;
                }
            }
            if (isIndexFound)//uninitialized startPauseIndex
            {
                // Muscle pressure from that point to the end of the window; the plateau starts at
                // the first sample whose magnitude is below 0.1.
                double[] pausePressure = new double[InspTime + 1 - startPauseIndex];
                int musclePressurePauseIndex = StartInsp + startPauseIndex;
                Array.Copy(MusclePressure, musclePressurePauseIndex, pausePressure, 0, pausePressure.Length);
                int endPauseIndex = 0;
                isIndexFound = false;
                for (int i = 0; i < pausePressure.Length; i++)
                {
                    if (Math.Abs(pausePressure[i]) < .1)
                    {
                        endPauseIndex = i;
                        isIndexFound = true;
                        break;
                    }
                }
                if (isIndexFound)//uninitialized endPauseIndex
                {
                    // Samples left from the plateau start to the window end; two or fewer mean no
                    // plateau.
                    int contributionOfCurArr = pausePressure.Length - endPauseIndex;
                    if (contributionOfCurArr <= 2)
                    {
                        _pPlat = 0;
                        return 0;
                    }
                    double[] pauseAirway = new double[contributionOfCurArr];
                    int airwayPressurePauseIndex = musclePressurePauseIndex + endPauseIndex;
                    Array.Copy(AirwayPressure, airwayPressurePauseIndex, pauseAirway, 0, pauseAirway.Length);
                    double pause_at_plat = 0;
                    // Median of the remaining airway pressures: the middle value, or the mean of
                    // the two middle values for an even count. For example, 10, 12, 11, 13 sorts
                    // to 10, 11, 12, 13 and gives 11.5.
                    List<double> pauseAirwayList = pauseAirway.ToList();
                    pauseAirwayList.Sort();
                    if (pauseAirwayList.Count % 2 == 0)
                    {
                        pause_at_plat = ((pauseAirwayList.ElementAt(pauseAirwayList.Count / 2) + pauseAirwayList.ElementAt((pauseAirwayList.Count / 2) - 1)) / 2);
                    }
                    else
                    {
                        pause_at_plat = pauseAirwayList.ElementAt((pauseAirwayList.Count - 1) / 2);
                    }
                    // Looks for the first sample within 5% of the median, in unsorted order; for
                    // 11.5 the band is 0.575, so 12 at position 1 matches. With a median of 0 or
                    // below the band is empty, and the result is 0.
                    for (int i = 0; i < pauseAirway.Length; i++)
                    {
                        endPauseIndex = 0;
                        isIndexFound = false;
                        if (Math.Abs(pauseAirway[i] - pause_at_plat) < pause_at_plat * .05)
                        {
                            endPauseIndex = i;
                            isIndexFound = true;
                            break;
                        }
                    }
                    if (isIndexFound)
                    {
                        _pPlat = pause_at_plat;
                        // Samples from the matched sample to the end of the window; e.g. InspTime
                        // 150 with the match 130 samples after StartInsp gives 21.
                        return InspTime + 1 - (airwayPressurePauseIndex + endPauseIndex - StartInsp);
                    }
                    else
                    {
                        _pPlat = 0;
                        return 0;
                    }
                }
                _pPlat = 0;
                return 0;
            }
            _pPlat = 0;
            return 0;
        }

        private static double GetBreathRate()
        {
            // Breaths per minute from the breath length; e.g. 400 samples at 0.01 s is 4 s, giving
            // 15.
            return Math.Round(1 / (_breathPeriod * _samplePeriod) * 60);
        }

        //Duration of the inspiratory phase of the breath
        private static double GetITime()
        {
            return (_inspTime) * _samplePeriod;
        }

        //Duration of the expiratory phase of the breath
        private static double GetETime()
        {
            return (_expTime) * _samplePeriod;
        }

        private static double GetInspVt()
        {
            // Volume rise from StartInsp to VolMax, divided by 1000; e.g. 1000 to 1500 gives 0.5.
            return (_data[_peakVolIndex].TotalVolume - _data[_indices.StartInsp[_i]].TotalVolume) / 1000;
        }

        private static double GetPEEP(double[] airwayPressure)
        {
            // Averages the airway pressure over the 50 ms before _timeForPEEPCalc, leaving out the
            // sample at that index itself. For example, a 0.002 s period gives 25 samples, and an
            // end of 1000 uses samples 975 to 999.
            int pEEPWindowSample = (int)(Math.Ceiling(.05 / _samplePeriod));
            double[] pressureForPEEPCalc = new double[pEEPWindowSample];
            // Near the start of the trace the window is moved to begin at 0 rather than shortened.
            int window_start = _timeForPEEPCalc - pEEPWindowSample;
            if (window_start < 0)
            {
                window_start = 0;
            }
            if (pEEPWindowSample > (airwayPressure.Length - window_start))
            {
                pEEPWindowSample = (airwayPressure.Length) - window_start;
            }
            Array.Copy(airwayPressure, window_start, pressureForPEEPCalc, 0, pEEPWindowSample);
            return pressureForPEEPCalc.ToList().Average();
        }

        private static double GetPIP(double[] airwayPressure, double[] flows, ASLBreathIndices indices)
        {
            double PIP = 0;
            // Searches breath _i of indices from StartInsp up to, but not including, StartExp; an
            // empty inspiration makes Max throw.
            int inspLength = indices.StartExp[_i] - indices.StartInsp[_i];
            double[] totalPressUntilPeak = new double[inspLength];
            Array.Copy(airwayPressure, indices.StartInsp[_i], totalPressUntilPeak, 0, inspLength);
            PIP = totalPressUntilPeak.Max();
            if (Settings.ManikinPresent)
            {
                double compensatedValue = 0;
                // IndexOf finds the first sample holding the maximum. The flow there feeds the
                // same quadratic as GetCompensatedPressure; e.g. flow 10 adds 0.4 + 0.397 = 0.797.
                int maxPressureIndex = Array.IndexOf(totalPressUntilPeak, PIP);
                double opposingFlow = flows[indices.StartInsp[_i] + maxPressureIndex];
                compensatedValue = (0.004 * (Math.Pow(opposingFlow, 2))) + (0.0397 * opposingFlow);
                PIP = PIP + compensatedValue;
            }
            return PIP;
        }        

        /// <summary>
        /// Runs the streaming detector over DataArray, one row per sample, with columns found
        /// through FilterData.PositionMap. Inspiration ends on near-zero flow after strong
        /// inspiratory flow. Expiration ends on positive flow, which completes the breath and
        /// publishes a copy of breath_by_breath. State carries over between calls, so a breath may
        /// span several arrays.
        /// </summary>
        public static void DoBreathByBreathData(double[,] DataArray)
        {
            try
            {
                // Nothing happens until some value is subscribed. The try surrounds the whole
                // loop, so an exception is logged and the remaining rows of this array are
                // dropped.
                if (computation_needed)
                {
                    double flow, pressure = 0, VT = 0;

                    bool compute_PIP = true;
                    for (int i = 0; i < DataArray.GetLength(0); i++)
                    {
                        flow = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.FlowLowPass]];

                        FilterFlow(flow);

                        bool is_insp = true;
                        bool is_exp = true;

                        // For PIP computing ///////////////////////////////////
                        if (DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.V]] > maxVol)
                        {
                            maxVol = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.V]];
                            pressureAtMaxVol = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.P]];
                        }

                        // Read the pressure and compensate it; real devices also get it written back
                        if (compute_PIP)
                        {
                            // pressure keeps the raw value read here; only compensatedPressure
                            // and, on real devices, the P column of the array receive the
                            // compensated value.
                            pressure = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.P]];
                            compensatedPressure = GetCompensatedPressure(pressure, flow);
                            if (!ASLConnector.localDevice.IsEmulatedDevice)
                            {
                                DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.P]] = compensatedPressure;
                            }
                        }

                        // If inspiration is on
                        if (inspiration)
                        {
                            // Near-zero flow asks CheckIfInspiration whether the phase is over;
                            // stronger flow in either direction is buffered as inspiratory.
                            if (Math.Abs(flow) < Settings.FlowThreshold)
                            {
                                is_insp = CheckIfInspiration(flow);
                            } 
                            else
                            {
                                insp_flow_buffer.Enqueue(flow);
                            }
                            // If there is no inspiration, toggle to expiration
                            if (!is_insp)
                            {
                                // Expiration starts at this row: its time is stored and RR holds
                                // the inspiratory duration; e.g. insp_time 2.0 and exp_time 3.2
                                // give 1.2.
                                inspiration = false;
                                exp_flow_buffer.Enqueue(flow);
                                exp_time = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.Time]];
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.RR] = exp_time - insp_time;
                            }
                            else
                            {
                                if (flow > breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.ITime])
                                {
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.ITime] = flow;
                                }

                                // The PIP slot holds the raw maximum, while compensatedPressurePIP
                                // tracks the compensated one in parallel.
                                if (pressure > breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP])
                                {
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP] = pressure;
                                }

                                if (compensatedPressure > compensatedPressurePIP)
                                {
                                    compensatedPressurePIP = compensatedPressure;
                                }
                            }
                        }
                        // If there is no inspiration, toggle to expiration
                        else
                        {
                            // In expiration, flow above the threshold may end the breath. Two
                            // consecutive samples inside ±threshold update the baseline volume and
                            // the largest pressure kept in the Pplat slot, and flow at or below
                            // -threshold is buffered as expiratory.
                            if (flow > Settings.FlowThreshold)
                            {
                                is_exp = CheckIfExpiration(flow);
                            } else if (flow > -Settings.FlowThreshold && flow < Settings.FlowThreshold && last_flow > -Settings.FlowThreshold && last_flow < Settings.FlowThreshold) {
                                baselineVol = Math.Max(0, DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.V]]);
                                if (pressure > breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pplat])
                                {
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pplat] = pressure;
                                }
                            }
                            else
                            {
                                exp_flow_buffer.Enqueue(flow);
                            }
                            
                            // If there is no expiration, toggle back to inspiration
                            if (!is_exp)
                            {
                                // Positive flow ended expiration, so this row starts the next
                                // breath and the finished breath is published.
                                expiration = false;
                                inspiration = true;
                                checkPause = true;
                                //// Compute breath rate
                                double last_breath = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.Time]];
                                // Rate from the time between breath starts; e.g. 10.0 s then 14.0
                                // s gives 15 per minute, and equal times give Infinity.
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.F] = Math.Round(60 / (last_breath - last_inspiration));
                                // After the division below, RR is inspiratory over expiratory
                                // duration; e.g. 1.2 s of inspiration and 2.4 s of expiration give
                                // 0.5.
                                last_inspiration = last_breath;
                                //// Compute Pause time
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.TPause] = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.PauseTime]];
                                //// Compute Insp vent time
                                insp_time = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.Time]];
                                //// Compute I:E ratio
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.RR] /= insp_time - exp_time;

                                ///// Compute PEEP
                                if (airwayPressQueue.Count > 0)
                                {
                                    // PEEP is the mean of the last 50 ms of expiratory pressures,
                                    // rounded to a whole number; with no expiratory samples
                                    // buffered it is 0.
                                    double[] values = airwayPressQueue.ToArray();
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PEEP] = Math.Round(values.Average());
                                    airwayPressQueue.Clear();
                                } else
                                {
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PEEP] = 0;
                                }

                                //// Tidal Volume
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp] = (maxVol - baselineVol) / 1000;
                                // Tidal volume above is the peak volume minus the last expiratory
                                // baseline, divided by 1000.
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.BaseLineVolume] = baselineVol;
                                VT = GetAdditionalTidalVolume(pressureAtMaxVol);
                                // Only emulated devices get the pressure-based volume term added
                                // and have PIP replaced by the compensated maximum.
                                if (ASLConnector.localDevice.IsEmulatedDevice)
                                {
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp] += VT;
                                    breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP] = compensatedPressurePIP;
                                }
                                // Send data
                                double[] sent = new double[breath_by_breath.Length];
                                // Subscribers get a copy, because the shared array is zeroed just
                                // below.
                                breath_by_breath.CopyTo(sent, 0);
                                OnNewData(new NewBreathByBreathDataEventArgs(sent));

                                // Reset PIP and Max Vol
                                maxVol = 0;
                                pressureAtMaxVol = 0;
                                compensatedPressurePIP = 0;
                                VT = 0;

                                // Reset breath-by-breath
                                ResetBreathByBreath();
                            } else
                            {
                                // Expiration continues: the current flow and pressure are exposed,
                                // the 50 ms pressure window slides forward, and the baseline
                                // follows the volume at this row.
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Flow] = flow;
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pressure] = pressure;
                                // Once the queue is full, the oldest pressure is dropped for each
                                // new one, so it never exceeds maxAirwayPressQueueCount.
                                if (airwayPressQueue.Count < maxAirwayPressQueueCount)
                                {
                                    airwayPressQueue.Enqueue(pressure);
                                } 
                                else
                                {
                                    airwayPressQueue.Dequeue();
                                    airwayPressQueue.Enqueue(pressure);
                                }

                                // Get end of exp timestamp
                                last_expiration = DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.Time]];

                                baselineVol = Math.Max(0, DataArray[i, FilterData.PositionMap[(Int16)IngMar.SDK.Constants.FilterData.V]]);
                                breath_by_breath[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.BaseLineVolume] = baselineVol;
                            }
                        }
                        last_flow = flow;
                    }
                }
            } catch (Exception ex)
            {
                MainHandler.ASLLogger.Log("BBB Handler", "An error occurred: " + ex.Message + "\n\nStack Trace: " + ex.StackTrace,null);
            }
        }

        public static void PerformPressureAndVolumeCompensations()
        {
        }

        public static double GetAdditionalTidalVolume(double pressureValue)
        {
            double compensatedVolume = 0;
            if (Settings.ManikinPresent)
            {
                // Volume added for the manikin: 0.707 times the pressure, divided by 1000; e.g. 20
                // gives 0.01414.
                compensatedVolume = 0.707 * pressureValue / 1000;
            }
            return compensatedVolume;
        }

        public static double GetCompensatedPressure(double pressure, double flow)
        {
            double compensatedValue = 0;
            // Quadratic in flow, applied whatever ManikinPresent is; e.g. flow 10 adds 0.797,
            // while flow -10 adds only 0.003 because the linear term turns negative.
            compensatedValue = (0.004 * (Math.Pow(flow, 2))) + (0.0397 * flow);
            return pressure + compensatedValue;
        }

        /// <summary>
        /// Invoked on every subscription change: computation_needed becomes true if any value is
        /// subscribed, and then the filter columns the streaming path reads are requested. It only
        /// calls Addvalue, so columns requested earlier are not dropped here.
        /// </summary>
        public static void BreathByBreathDependencies(object sender, EventArgs e)
        {
            computation_needed = false;
            foreach (bool subscription in subscriptions.ToProcess)
            {
                if (subscription)
                {
                    computation_needed = true;
                }
            }
            // The low-pass flow column is requested whenever anything is subscribed, because every
            // phase decision reads it.
            if (computation_needed)
            {
                // Low-pass filtered flow
                DataHandler.FilterData.Addvalue((ushort)IngMar.SDK.Constants.FilterData.FlowLowPass, 0);
                // Pause time
                if (subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.TPause])
                {
                    DataHandler.FilterData.Addvalue((ushort)IngMar.SDK.Constants.FilterData.PauseTime, 0);
                }
                // Tidal Volume
                if (subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.VInsp])
                {
                    // To compute tidal volume (insp and exp)
                    DataHandler.FilterData.Addvalue((ushort)IngMar.SDK.Constants.FilterData.V, 0);
                }
                // PIP
                if (subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PIP] || subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pressure] 
                    || subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.Pplat] || subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.PEEP])
                {
                    // To find the peak pressure
                    DataHandler.FilterData.Addvalue((ushort)IngMar.SDK.Constants.FilterData.P, 0);
                }
                // Breath rate
                if (subscriptions.ToProcess[(Int16)IngMar.SDK.Constants.BreathByBreathDataID.F])
                {
                    DataHandler.FilterData.Addvalue((ushort)IngMar.SDK.Constants.FilterData.Time, 0);
                }
            }
        }

        private static void ResetBreathByBreath()
        {
            for (int i = 0; i < (Int16)IngMar.SDK.Constants.BreathByBreathDataID.Count; i++)
            {
                breath_by_breath[i] = 0;
            }
        }

        /// <summary>
        /// Resets the phase state and accumulators. The flow filter and the flow and pressure
        /// queues keep their contents, and the computation stays on while values are subscribed.
        /// </summary>
        public static void FullReset()
        {
            inspiration = true;
            expiration = false;
            checkPause = true;
            pause = false;
            last_flow = 0;
            last_inspiration = 0;
            last_expiration = 0;
            computation_needed = subscriptions.ToProcess.Contains(true);
            bbb_avg_count = 0;
            insp_time = 0;
            exp_time = 0;
            baselineVol = 0;
            maxVol = 0;
            pressureAtMaxVol = 0;
            compensatedPressure = 0;
            compensatedPressurePIP = 0;
            ResetBreathByBreath();
        }

        private static double FilterFlow(double flow)
        {
            // Enqueue then dequeue keeps the FIFO at its prefilled length, so the sum divided by
            // maxFlowFIFOSize is a moving average; e.g. size 4 holding 0, 0, 2, 4 and a new flow 6
            // gives 3.
            flow_fifo.Enqueue(flow);
            flow_fifo.Dequeue();
            return flow_fifo.ToArray().Sum() / maxFlowFIFOSize;
        }

        /// <summary>
        /// With fewer than five buffered flows the phase always continues. Otherwise the last five
        /// buffered flows are scanned oldest first: each one at or above the threshold clears the
        /// buffer, and the first one below it keeps inspiration and buffers the current flow.
        /// Inspiration ends only when all five are at or above the threshold, e.g. 5, 6, 7, 6, 5
        /// with threshold 1, which leaves the buffer empty.
        /// </summary>
        private static bool CheckIfInspiration(double flow)
        {
            double threshold = Settings.FlowThreshold;
            bool isInspiration = true;
            if (insp_flow_buffer.Count >= 5)
            {
                isInspiration = false;
                double[] flow_array = insp_flow_buffer.ToArray();
                for (int i = flow_array.Length - 5; i < flow_array.Length; i++)
                {
                    if (flow_array[i] < threshold)
                    {
                        isInspiration = true;
                        insp_flow_buffer.Enqueue(flow);
                        break;
                    }
                    else
                    {
                        insp_flow_buffer.Clear();
                    }
                }
            }
            else
            {
                insp_flow_buffer.Enqueue(flow);
            }
            return isInspiration;
        }

        /// <summary>
        /// Works like CheckIfInspiration with one difference: fewer than five buffered flows
        /// returns false, so positive flow early in expiration ends the breath at once. With five
        /// or more, the breath ends only when all of the last five are at or below -threshold, e.g.
        /// -4, -3, -2, -1.5, -1.2 with threshold 1; any larger one keeps expiration and buffers the
        /// current flow.
        /// </summary>
        private static bool CheckIfExpiration(double flow)
        {
            double threshold = Settings.FlowThreshold;
            bool isExpiration = false;
            if (exp_flow_buffer.Count >= 5)
            {
                isExpiration = false;
                double[] flow_array = exp_flow_buffer.ToArray();
                for (int i = flow_array.Length - 5; i < flow_array.Length; i++)
                {
                    if (flow_array[i] > -threshold)
                    {
                        isExpiration = true;
                        exp_flow_buffer.Enqueue(flow);
                        break;
                    }
                    else
                    {
                        exp_flow_buffer.Clear();
                    }
                }
            }
            else
            {
                exp_flow_buffer.Enqueue(flow);
            }
            return isExpiration;
        }

        private static bool CheckIfZeroFlow(double flow)
        {
            double threshold = Settings.FlowThreshold;
            bool done = false;
            if (zero_flow_buffer.Count >= 5)
            {
                done = false;
                double[] flow_array = zero_flow_buffer.ToArray();
                for (int i = flow_array.Length - 5; i < flow_array.Length; i++)
                {
                    if (flow_array[i] < -threshold || flow_array[i] > threshold)
                    {
                        done = true;
                        zero_flow_buffer.Enqueue(flow);
                        break;
                    }
                    else
                    {
                        zero_flow_buffer.Clear();
                    }
                }
            }
            else
            {
                zero_flow_buffer.Enqueue(flow);
            }
            return done;
        }
    }
}
