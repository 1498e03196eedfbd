/*
 * Splits a sampled total-volume trace into breaths and marks event samples inside each breath.
 * ThresholdExtremaDetector finds alternating volume peaks and troughs with hysteresis.
 * FastParseBreath uses it only to count complete breaths into the shared static lists, while
 * GetBreathIndices works on local lists and runs a chain of finders over volume, airway pressure
 * and muscle pressure. Each finder appends to a list on an ASLBreathIndices object that later
 * finders read, so the order of the calls matters. BuildIndex then copies one entry per complete
 * breath, where a breath runs from one inspiration start to the next.
 */
using IngMar.SDK;
using ASLFileHandler;
using Newtonsoft.Json;
using System.Linq;
using ASLConnector.Models;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;

namespace ASLConnector
{
    public static class DataProcessor
    {
        /// <summary>
        /// Peak and trough sample indices from the latest FastParseBreath call. They are static, so
        /// all callers share them, and each call clears and refills them.
        /// </summary>
        public static List<int> MinimumVolIndices = new List<int>();
        public static List<int> MaximumVolIndices = new List<int>();

        // Define an enum to represent the states
        private enum LookingFor
        {
            /// <summary>
            /// In Max the detector follows a rising volume and waits for a drop of more than
            /// ExpStartVolumeThreshold below the running peak. In Min it follows a falling volume
            /// and waits for a rise of more than BreathStartVolumeThreshold above the running
            /// trough.
            /// </summary>
            Min,
            Max
        }
        public static void ResetValues()
        {
            
        }


        /// <summary>
        /// Counts complete breaths in a buffer. The detector fills the shared lists, and n troughs
        /// bound n - 1 breaths, the same count BuildIndex emits, so no trough at all gives -1. The
        /// buffer must be non-empty, and its first and last samples may be overwritten in place, so
        /// the caller sees the changed volumes.
        /// </summary>
        public static async Task<int> FastParseBreath(List<RawData> buffer, double BreathStartVolThreshold, double ExpStartVolumeThreshold, bool _endOfSim)
        {

            // Raising the first sample above the breath-start threshold lets the detector start in
            // its Max state without special cases. At the end of the simulation the last sample is
            // set to the same low value, so the final peak is closed.
            if (buffer[0].Time == 0) //if its the first elemnet, ignore the breath start vol threshold offset
            {
                if(buffer[0].TotalVolume < 0)
                {
                    buffer[0].TotalVolume = 0;
                }
                buffer[0].TotalVolume = BreathStartVolThreshold + 1; //just reduces the need to consider edge conditions
            }
            if(_endOfSim)
            {
                if(buffer[buffer.Count - 1].TotalVolume < 0)
                {
                    buffer[buffer.Count - 1].TotalVolume = 0;
                }
                buffer[buffer.Count - 1].TotalVolume = BreathStartVolThreshold + 1; //just reduces the need to consider edge conditions

            }

            // Cleared here because ThresholdExtremaDetector only appends to the lists it is given.
            MinimumVolIndices.Clear();
            MaximumVolIndices.Clear();
            ThresholdExtremaDetector(buffer.Select(x => x.TotalVolume).ToArray(), BreathStartVolThreshold,
                ExpStartVolumeThreshold, MinimumVolIndices, MaximumVolIndices);




            return MinimumVolIndices.Count-1;


        }
        /// <summary>
        /// Runs the full per-breath analysis on processedData, which must be non-empty. Each finder
        /// runs in its own try block: a failure is logged, and the later finders still run on
        /// whatever the earlier ones appended.
        /// </summary>
        public static async Task<ASLBreathIndices> GetBreathIndices(List<ProcessedData> processedData, double BreathStartVolThreshold, double ExpStartVolumeThreshold, double EffortStartThreshold, bool lastPoint, double samplePeriod)
        {
            ASLBreathIndices Indices = new ASLBreathIndices();
            List<int> MinVolIndices = new List<int>();
            List<int> MaxVolIndices = new List<int>();

            int loopCount = 0;
           
            if (processedData.ElementAt(0).Time == 0) //if its the first elemnet, ignore the breath start vol threshold offset
            {
                processedData.ElementAt(0).TotalVolume = BreathStartVolThreshold + 1; //just reduces the need to consider edge conditions
            }
            if (lastPoint)
            {
                processedData.ElementAt(processedData.Count() - 1).TotalVolume = BreathStartVolThreshold + 1; //just reduces the need to consider edge conditions
            }
            ThresholdExtremaDetector(processedData.Select(x =>x.TotalVolume).ToArray(),BreathStartVolThreshold,
                ExpStartVolumeThreshold, MinVolIndices, MaxVolIndices);


            // The detector starts in Max, so its output alternates peak, trough, peak. When there
            // are at least as many troughs as peaks, the last event is a trough, so the last
            // sample is added as a closing peak. Example: peaks [0, 30] with troughs [15, 50]
            // become peaks [0, 30, N-1].
            if (MinVolIndices.Count() >= MaxVolIndices.Count())
            {
                MaxVolIndices.Add(processedData.Count() - 1);
            }


            List<int> workingMaximumVolumes = new List<int>(MaxVolIndices);
            workingMaximumVolumes.RemoveAt(MaxVolIndices.Count() - 1);

            // loopCount is the larger of the trough count and the peak count once one peak is
            // dropped. With peaks [0, 30, 70] and troughs [15, 50] it is max(2, 2) = 2.
            loopCount = Math.Max(workingMaximumVolumes.Count(), MinVolIndices.Count());
            // Dropping the first peak aligns the lists so that MaxVolIndices[i] is the peak that
            // follows trough MinVolIndices[i]. Peaks [0, 30, 70] with troughs [15, 50] become [30,
            // 70], pairing 15 with 30 and 50 with 70.
            MaxVolIndices.RemoveAt(0);

            var totalVol = processedData.Select(x => x.TotalVolume).ToArray();
            var airwayPressure = processedData.Select(x => x.AirwayPressure).ToArray();
            var musclePressure = processedData.Select(x => x.MusclePressure).ToArray();

            // The order below is required: exhalation start needs the trough/peak pairs, peak
            // pressure reads StartExp, the PEEP and airway-minimum finders read
            // StartPatInspEffort, and the effort-end finder reads StartPatInspEffort and
            // PatientEffortDetected.
            try
            {
                await FindStartInspIndices(Indices, MinVolIndices, MaxVolIndices, totalVol, samplePeriod, BreathStartVolThreshold);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindStartInspIndices ERROR {ex}");

            }
            try
            {
                await FindStartExhalationIndices(Indices, MinVolIndices, MaxVolIndices, totalVol, samplePeriod, ExpStartVolumeThreshold, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindStartExhalationIndices ERROR {ex}");
            }
            try
            {
                await FindPeakPressureIndices(Indices, MinVolIndices, airwayPressure, samplePeriod, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindPeakPressureIndices ERROR {ex}");
            }
            try
            {
                await FindStartPatientInspEffortIndices(Indices, MaxVolIndices, musclePressure, EffortStartThreshold, samplePeriod, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindStartPatientInspEffortIndices ERROR {ex}");
            }
            try
            {
                await FindAirwayPressureEqualsPEEP(Indices, MaxVolIndices, airwayPressure, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindAirwayPressureEqualsPEEP ERROR {ex}");
            }
            try
            {
                 await FindAirwayPressureMinimumIndices(Indices, airwayPressure, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindAirwayPressureMinimumIndices ERROR {ex}");
            }
            try
            {
               await FindEndPatientInspEffortIndices(Indices, musclePressure, EffortStartThreshold, loopCount);
            }
            catch(Exception ex)
            {
                GlobalLogger.Log("Get Breath Indices", $"FindEndPatientInspEffortIndices ERROR {ex}");
            }

            // BuildIndex runs outside any try block, so a list holding fewer than trough count
            // minus one entries makes this call throw.
            return await BuildIndex(Indices, MinVolIndices, MaxVolIndices);

        }



        /// <summary>
        /// Hysteresis peak/trough detector. A sample updates the running minimum only if it falls
        /// by at most 20, and the running maximum only if it rises by less than 20, so larger
        /// single-step jumps are not tracked. Each recorded extreme flips the state, so the
        /// caller's lists receive alternating entries that start with a peak.
        /// </summary>
        public static void ThresholdExtremaDetector(double[] TotalVolume, double BreathStartVolumeThreshold, double ExpStartVolumeThreshold,
            List<int> MinVolIndices, List<int> MaxVolIndices)
        {

            // Both running values start at the first sample, so the first peak is measured from
            // it.
            double tVmax = TotalVolume[0];
            double tVmin = TotalVolume[0];
            double workMaxTV;
            double workMinTV = 0;
            LookingFor state = LookingFor.Max;
            int minIndex = 0;
            int maxIndex = 0;
            bool changeFlag = false;
            bool findMinFlag = false;
            bool findMaxFlag = false;




            for (int i = 0; i < TotalVolume.Length; i++)
            {

                // The candidate minimum and maximum are worked out before the state test, so the
                // opposite extreme is already current if this sample causes a switch.
                if ((tVmin > TotalVolume[i]) && (Math.Abs(tVmin - TotalVolume[i]) <= 20))
                {
                    workMinTV = TotalVolume[i];
                    minIndex = i;
                    findMinFlag = true;
                }
                else
                {
                    workMinTV = tVmin;
                    findMinFlag = false;
                }

                if ((TotalVolume[i] >= tVmax) && (Math.Abs(tVmax - TotalVolume[i]) < 20))
                {
                    workMaxTV = TotalVolume[i];
                    maxIndex = i;
                    findMaxFlag = true;
                }
                else
                {
                    workMaxTV = tVmax;
                    findMaxFlag = false;
                }


                
                if (state == LookingFor.Max)
                {
                    if ((tVmax - TotalVolume[i]) > ExpStartVolumeThreshold)
                    {
                        changeFlag = true;
                        // findMaxFlag means this very sample set a new maximum; otherwise the
                        // index of the last accepted maximum is recorded.
                        if(findMaxFlag)
                        {
                            MaxVolIndices.Add(i);
                        }
                        else
                        {
                            MaxVolIndices.Add(maxIndex);
                        }
                       
                    }
                    else
                    {
                        changeFlag = false;
                    }
                }
                else if (state == LookingFor.Min)
                {
                    if ((BreathStartVolumeThreshold < (TotalVolume[i] - tVmin)))
                    {
                        changeFlag = true;
                        if(findMinFlag)
                        {
                            MinVolIndices.Add(i);
                        }
                        else
                        {
                            MinVolIndices.Add(minIndex);
                        }
                    }
                    else
                    {
                        changeFlag = false;
                    }

                }


                // On a switch the running values swap roles. Example: volumes 6, 10, 20, 30, 24
                // with ExpStartVolumeThreshold 5: at index 4, 30 - 24 = 6 > 5, so index 3 is
                // recorded as a peak, the state turns to Min, and tVmin restarts from 30 so the
                // trough search measures downward from the peak.
                if (changeFlag)
                {
                    tVmax = workMinTV;
                    tVmin = workMaxTV;
                    state = state == LookingFor.Max ? LookingFor.Min : LookingFor.Max;
                    changeFlag = false;
                }
                else
                {
                    tVmax = workMaxTV;
                    tVmin = workMinTV;
                }



            }

        }

        /// <summary>
        /// Returns the start index of each run of values strictly above threshold that lasts at
        /// least width samples and is closed by a value at or below threshold; a run still open at
        /// the array's end is not reported. Example: [0, 1, 1, 1, 1, 1, 0] with threshold 0.5 and
        /// width 5 yields start 1. Callers in this class read only the first entry.
        /// </summary>
        private static int[] FindThresholdIndices(double[] inputArray, double threshold, int width)
        {
            List<int> thresholdIndices = new List<int>();
            int count = 0;
            int startIndex = 0;
            for (int i = 0; i < inputArray.Count(); i++)
            {
                if (inputArray[i] > threshold)
                {
                    if (count > 0)
                    {
                        count++;
                    }
                    else
                    {
                        startIndex = i;
                        count = 1;
                    }
                }
                else
                {
                    if (count >= width)
                    {
                        thresholdIndices.Add(startIndex);
                    }
                    else
                    {
                        count = 0;
                    }
                }
            }
            return thresholdIndices.ToArray();
        }



        /// <summary>
        /// For each trough/peak pair, walks forward from the trough to the first sample above
        /// trough volume plus BreathStartVolThreshold, or to the peak. From there it looks back for
        /// the nearest stretch of at least five samples whose slope stays below 8.33 per unit of
        /// SamplePeriod time, and places the inspiration start at that stretch's latest sample. If
        /// no stretch is found, the trough index is used.
        /// </summary>
        private static Task FindStartInspIndices(ASLBreathIndices Indices, List<int> VolMinIndices, List<int> VolMaxIndices,
                double[] TotalVolume, double SamplePeriod, double BreathStartVolThreshold)
        {
            double startTV;
            int ctr;

            // Limited to the number of complete trough/peak pairs.
            int loopCounter = VolMinIndices.Count();

            if (VolMaxIndices.Count() < VolMinIndices.Count())
            {
                loopCounter = VolMaxIndices.Count();
            }

            for (int i = 0; i < loopCounter; i++)
            {

                // A negative trough volume counts as zero, so the rise is measured from at least
                // zero.
                startTV = TotalVolume[VolMinIndices[i]];
                if (startTV < 0)
                {
                    startTV = 0;
                }

                for (ctr = VolMinIndices[i] + 1; ctr < VolMaxIndices[i] && TotalVolume[ctr] <= (startTV + BreathStartVolThreshold); ctr++)
                {

                }


                // Inclusive range from the trough to ctr; for example, trough 100 and ctr 111 copy
                // 12 samples.
                int copyCount = ctr - VolMinIndices[i] + 1;


                // Create a new array with the size of the sub-range
                double[] subArray = new double[copyCount];

                // Copy the sub-range to the new array
                Array.Copy(TotalVolume, VolMinIndices[i], subArray, 0, copyCount);


                double measurementInterval = SamplePeriod;

                double prevValue = subArray[0];
                double[] derivatives = new double[copyCount];
                // The first derivative is always zero because it compares the trough sample with
                // itself; later entries are backward differences divided by the sample period.
                derivatives[0] = (subArray[0] - prevValue) / measurementInterval;

                for (int j = 1; j < subArray.Count(); j++)
                {
                    derivatives[j] = (subArray[j] - subArray[j - 1]) / measurementInterval;
                }


                // Reversing and then negating makes index k the negated slope into sample ctr - k.
                // A threshold of -8.33 therefore selects slopes below 8.33, and the first run
                // found is the one closest to ctr.
                Array.Reverse(derivatives);


                for (int k = 0; k < derivatives.Count(); k++)
                {
                    derivatives[k] *= -1;
                }


                int[] runStarts = FindThresholdIndices(derivatives, -8.33, 5);



                if (runStarts.Length != 0)
                {
                    // ctr - runStart maps the reversed position back to a sample index in
                    // TotalVolume.
                    Indices.StartInsp.Add(ctr - runStarts[0]);
                }
                else
                {
                    Indices.StartInsp.Add(VolMinIndices[i]);
                }
            }
            return Task.FromResult<int>(0);

        }


        /// <summary>
        /// Exhalation counterpart of FindStartInspIndices. From each peak it walks forward to the
        /// first sample more than ExpiratoryStartVolThreshold below the peak, bounded by the next
        /// trough. It then looks back for the nearest stretch of at least five samples where volume
        /// is not falling; if none is found, the peak index is used.
        /// </summary>
        private static Task FindStartExhalationIndices(ASLBreathIndices Indices, List<int> VolMinIndices, List<int> VolMaxIndices,
            double[] TotalVolume, double SamplePeriod, double ExpiratoryStartVolThreshold, int loopCounter)
        {
            // Appends a trailing 0 so that VolMinIndices[i + 1] exists for the last breath. For a
            // breath whose next trough lands on that 0, the walk stops at once at peak + 1. The
            // entry is removed at the end of the method.
            VolMinIndices.Add(0);



            double startTV;
            int ctr;


            for (int i = 0; i < loopCounter; i++)
            {

                startTV = TotalVolume[VolMaxIndices[i]];

                for (ctr = VolMaxIndices[i] + 1; ctr < VolMinIndices[i + 1] && TotalVolume[ctr] >= (startTV - ExpiratoryStartVolThreshold); ctr++)
                {

                }

                int copyCount = ctr - VolMaxIndices[i] + 1;
                // Keeps the copy inside the array when the range would pass the last sample.
                if (TotalVolume.Length - VolMaxIndices[i] < copyCount)
                {
                    copyCount = TotalVolume.Length - VolMaxIndices[i];
                }
                // Create a new array with the size of the sub-range
                double[] subArray = new double[copyCount];

                // Copy the sub-range to the new array
                Array.Copy(TotalVolume, VolMaxIndices[i], subArray, 0, copyCount);




                double measurementInterval = SamplePeriod;

                double prevValue = subArray[0];
                double[] derivatives = new double[copyCount];
                derivatives[0] = (subArray[0] - prevValue) / measurementInterval;

                for (int j = 1; j < subArray.Count(); j++)
                {
                    derivatives[j] = (subArray[j] - subArray[j - 1]) / measurementInterval;
                }

                Array.Reverse(derivatives);

                double threshold = 1.0;



                // Halves from 1.0 until adding it to 1.0 no longer changes the double, which ends
                // at 2^-53. Negated, this threshold admits derivatives that are zero, positive, or
                // negative by less than 2^-53, so it picks samples where volume is not falling.
                do
                {
                    threshold /= 2;
                } while (1 + threshold != 1);



                threshold *= -1;

                int[] runStarts = FindThresholdIndices(derivatives, threshold, 5);

                if (runStarts.Length != 0)
                {
                    // The array is reversed but not negated here, so ctr - runStart maps back to a
                    // trace index as in the inspiration case.
                    Indices.StartExp.Add(ctr - runStarts[0]);
                }
                else
                {
                    Indices.StartExp.Add(VolMaxIndices[i]);
                }
            }
            VolMinIndices.RemoveAt(VolMinIndices.Count() - 1);

            return Task.FromResult<int>(0);
        }



        /// <summary>
        /// For each breath, examines airway pressure from the trough up to, but not including,
        /// StartExp. It takes the position of the highest value, and also looks back from StartExp
        /// for the nearest stretch of at least five samples whose slope exceeds 0.1, then records
        /// whichever position lies earlier. A breath whose StartExp comes before its trough adds no
        /// entry.
        /// </summary>
        private static Task FindPeakPressureIndices(ASLBreathIndices Indices, List<int> VolMinIndices, double[] AirwayPressure,
            double SamplePeriod, int loopCounter)
        {
            List<int> StartExpIndices = Indices.StartExp;


            for (int i = 0; i < loopCounter; i++)
            {
                int startEndExpOffset = StartExpIndices[i] - VolMinIndices[i];


                if (startEndExpOffset >= 0)
                {
                    double[] subArray = new double[startEndExpOffset];

                    // Copy the sub-range to the new array
                    Array.Copy(AirwayPressure, VolMinIndices[i], subArray, 0, startEndExpOffset);



                    double measurementInterval = SamplePeriod;

                    double prevValue = subArray[0];
                    double[] derivatives = new double[startEndExpOffset];
                    derivatives[0] = (subArray[0] - prevValue) / measurementInterval;

                    for (int j = 1; j < subArray.Count(); j++)
                    {
                        derivatives[j] = (subArray[j] - subArray[j - 1]) / measurementInterval;
                    }

                    Array.Reverse(derivatives);



                    int[] runStarts = FindThresholdIndices(derivatives, 0.1, 5);


                    double maxValue = subArray.Max();
                    int index = subArray.ToList().IndexOf(maxValue);
                    int arrayIndex;
                    // With no run, arrayIndex stays 0 and the test below cannot pass, because the
                    // maximum always lies before StartExp. runStarts[0] is therefore read only
                    // when a run exists.
                    if (runStarts.Length == 0)
                    {
                        arrayIndex = 0;
                    }
                    else
                    {
                        arrayIndex = runStarts[0];
                    }



                    // PEAK
                    if (StartExpIndices[i] - arrayIndex < VolMinIndices[i] + index)
                    {
                        Indices.PeakPressure.Add(StartExpIndices[i] - runStarts[0]);
                    }
                    else
                    {
                        Indices.PeakPressure.Add(VolMinIndices[i] + index);

                    }
                }
            }

            return Task.FromResult<int>(0);

        }





        /// <summary>
        /// Looks backwards from each inspiration start for the start of the patient's
        /// muscle-pressure effort. Each pass moves StartPEChange one sample earlier and takes a
        /// window of Seg + 1 samples from there, cut short at the trace end. An effort is detected
        /// in an uncut window whose second-to-last sample is at or above EffortStartThreshold, or
        /// rises from the window's first sample by at least that much. The walk ends at the first
        /// such window, or at the previous peak (the trace start for the first breath). Without a
        /// detection, StartInsp is used and the breath is marked as having no effort.
        /// </summary>
        public static Task FindStartPatientInspEffortIndices(ASLBreathIndices Indices, List<int> VolMaxIndices,
            double[] MusclePressure, double EffortStartThreshold, double SamplePeriod, int loopCounter)
        {
            List<int> StartInspIndices = Indices.StartInsp;
            // Seg is the number of samples in 0.1 time units of SamplePeriod, rounded;
            // SamplePeriod 0.01 gives a 10-sample step and an 11-sample window.
            int Seg = Convert.ToInt32(0.100d / SamplePeriod);


            for (int i = 0; i < loopCounter; i++)
            {

                int StartPEChange = StartInspIndices[i];
                // VolMaxIndices[i] is the peak after this inspiration, so the earlier breath's peak
                // is entry i - 1; before the first breath the walk may go back to the trace start.
                int EndPEChange = i > 0 ? VolMaxIndices[i - 1] : 0;
                bool CheckEnd = false;
                bool PECBelowLower = false;
                bool PECAboveLower = false;
                bool PECBreakCondition = true;
                bool PECContinueCondition = true;
                bool PECChangeCondition = true;
                bool PECChangeSatisfied;
                bool StartInspCheck = false;
                bool Startinspstore = false;

                int StartPatientInspEffortIndex = 0;
                do
                {
                    // PECChangeSatisfied is set to true on every pass, so StartInspCheck reduces
                    // to the negation of PECBreakCondition.
                    PECChangeSatisfied = true;
                    StartPEChange--;
                    bool PECChangePossible = StartPEChange > EndPEChange;

                    // Near the trace end the window shrinks and CheckEnd forces another step back,
                    // so a detection is never taken from a shortened window.
                    int NewDegree = Seg + 1;
                    if (MusclePressure.Length - StartPEChange < NewDegree)
                    {
                        CheckEnd = true;
                        NewDegree = MusclePressure.Length - StartPEChange;
                    }
                    double[] PECPatientEffortChange = new double[NewDegree];
                    Array.Copy(MusclePressure, StartPEChange, PECPatientEffortChange, 0, NewDegree);

                    // For a full window, this second-to-last sample lies Seg - 1 samples after
                    // StartPEChange.
                    int Startpointindex = PECPatientEffortChange.Length - 2;
                    double Startpoint = PECPatientEffortChange[0];

                    double LastPoint = PECPatientEffortChange[Startpointindex];


                    if (LastPoint < EffortStartThreshold)
                    {
                        PECBelowLower = true;
                    }
                    else
                    {
                        PECBelowLower = false;
                    }

                    if (LastPoint - Startpoint < EffortStartThreshold)
                    {
                        PECAboveLower = true;
                    }
                    else
                    {
                        PECAboveLower = false;
                    }

                    /* Keep looking forever untill PECBelowLower has a value greater than threshold*/
                    /* && PECAboveLower has a change greater than the threshold 
                     * || CheckEnd is true - we have just checked an end condition
                     */

                    PECBreakCondition = ((PECBelowLower) && (PECAboveLower)) || (CheckEnd);
                    PECContinueCondition = (CheckEnd) || (PECBelowLower);
                    StartInspCheck = (PECChangeSatisfied) && !(PECBreakCondition);
                    // Put together, the walk continues while a step back is still possible and
                    // either the window was cut short, or LastPoint is below the threshold and its
                    // rise from Startpoint is too.
                    PECChangeCondition = (PECChangePossible) && (PECContinueCondition) && !(StartInspCheck);

                    if (PECChangeCondition)
                    {

                        CheckEnd = false;
                    }
                    else
                    {
                        Startinspstore = StartInspCheck;
                        if (Startinspstore)
                        {
                            // Drops the window's first sample, so a full window leaves Seg
                            // entries.
                            int PECChangeDegree = PECPatientEffortChange.Length - 1;


                            double[] PECForLoop = new double[PECChangeDegree];
                            Array.Copy(PECPatientEffortChange, 1, PECForLoop, 0, PECChangeDegree);

                            double Startforloop = 1;

                            // PECStepStart works out to PECForLoop[1] and PECStepEnd to twice the
                            // last value minus the second-to-last. So the first difference is 0,
                            // the last is the plain difference of the last two samples, and
                            // interior entries are half the central difference. Example: [1, 2, 4,
                            // 7] gives [0, 1.5, 2.5, 3].
                            double PECStepStart = (PECForLoop[1]) - (PECForLoop[0]) + (PECForLoop[0]);
                            int PECLength = NewDegree - 2;
                            double PECStepEnd = (PECForLoop[PECLength]) - (PECForLoop[PECLength - 1]) + (PECForLoop[PECLength]);

                            double[] PECDiff = new double[PECChangeDegree];

                            /* DIFF Function Adapted from EasyDSP
                             */
                            PECDiff[0] = 0.5 * Startforloop * ((PECForLoop[1]) - (PECStepStart));
                            PECDiff[PECChangeDegree - 1] = 0.5 * Startforloop * (PECStepEnd - (PECForLoop[PECChangeDegree - 2]));

                            for (int j = 1; j < (PECChangeDegree - 1); j++)
                            {
                                PECDiff[j] = 0.5 * Startforloop * ((PECForLoop[j + 1]) - (PECForLoop[j - 1]));
                            }

                            double[] NewPECDiff = new double[PECDiff.Length];
                            PECStepStart = 0.0d;
                            PECStepEnd = 0.0d;

                            // The second pass uses zero steps, so the ends become 0.5·PECDiff[1]
                            // and −0.5·PECDiff[second-to-last]. Continuing the example, [0, 1.5,
                            // 2.5, 3] gives [0.75, 1.25, 0.75, −1.25].
                            NewPECDiff[0] = 0.5 * Startforloop * ((PECDiff[1]) - (PECStepStart));
                            NewPECDiff[PECChangeDegree - 1] = 0.5 * Startforloop * (PECStepEnd - (PECDiff[PECChangeDegree - 2]));

                            for (int j = 1; j < (PECChangeDegree - 1); j++)
                            {
                                NewPECDiff[j] = 0.5 * Startforloop * ((PECDiff[j + 1]) - (PECDiff[j - 1]));
                            }

                            // Takes the first occurrence of the lowest value; in the example that
                            // is index 3.
                            double minValue = NewPECDiff.Min();
                            int minIndex = NewPECDiff.ToList().IndexOf(minValue);

                            StartPatientInspEffortIndex = minIndex;
                        }
                        else
                        {
                            StartPatientInspEffortIndex = NewDegree - 1;
                        }
                    }


                } while (PECChangeCondition);
              
                if(Startinspstore)
                {
                    // The + 1 restores the dropped first window sample, so in the example the
                    // effort start is StartPEChange + 4.
                    Indices.StartPatInspEffort.Add((StartPatientInspEffortIndex + 1) + StartPEChange);
                    Indices.PatientEffortDetected.Add(true);
                }
                else
                {
                    Indices.StartPatInspEffort.Add(StartInspIndices[i]);
                    Indices.PatientEffortDetected.Add(false);
                }


            }
            return Task.FromResult<int>(0);

        }

        /// <summary>
        /// Finds the muscle pressure minimum between one effort start and the next, then moves
        /// forward until pressure returns to zero or above or the next effort start is reached.
        /// This step reads index i + 1, so the last breath, which has no next effort start, gets
        /// no end.
        /// </summary>
        private static Task FindEndPatientInspEffortIndices(ASLBreathIndices Indices, double[] MusclePressure, double EffortStartThreshold, int loopCounter)
        {
            List<int> StartPatientEffortIndices = Indices.StartPatInspEffort;
            int EndPatientEffortIndex = 0;


            for (int i = 0; i < loopCounter; i++)
            {
                // An end is computed only when an effort was detected, a following effort start
                // exists, and that start is not 0.
                if ((Indices.PatientEffortDetected[i]) && (i + 1 < StartPatientEffortIndices.Count) && (StartPatientEffortIndices[i + 1] != 0))
                {
                    int spanLength = StartPatientEffortIndices[i + 1] - StartPatientEffortIndices[i];


                    // Keeps the copy inside the array when the next effort start lies beyond the
                    // trace.
                    if (spanLength > MusclePressure.Length - StartPatientEffortIndices[i])
                    {
                        spanLength = MusclePressure.Length - StartPatientEffortIndices[i];
                    }

                    double[] subArray = new double[spanLength];

                    Array.Copy(MusclePressure, StartPatientEffortIndices[i], subArray, 0, spanLength);

                    double minValue = subArray.Min();

                    // First occurrence of the minimum, converted back to a trace index.
                    EndPatientEffortIndex = subArray.ToList().IndexOf(minValue) + StartPatientEffortIndices[i];

                    // LowerThreshold stays −∞ until a sample above EffortStartThreshold appears,
                    // then holds the latest such sample, so a later drop below it also ends the
                    // walk.
                    double LowerThreshold = Double.NegativeInfinity;
                    bool checkloop = true;
                    while (checkloop)
                    {
                        EndPatientEffortIndex += 1;
                        // The walk steps at least once past the minimum. It stops at the next
                        // effort start, at the first sample at or above zero, or at a drop below
                        // LowerThreshold, and the stopping sample becomes the end index.
                        if ((EndPatientEffortIndex >= StartPatientEffortIndices[i + 1]) || (MusclePressure[EndPatientEffortIndex] >= 0) || (MusclePressure[EndPatientEffortIndex] < LowerThreshold))
                        {
                            checkloop = false;
                        }
                        if (MusclePressure[EndPatientEffortIndex] > EffortStartThreshold)
                        {
                            LowerThreshold = MusclePressure[EndPatientEffortIndex];
                        }
                    }


                    Indices.EndPatientInspEffort.Add(EndPatientEffortIndex);

                }
                else
                {
                    // No PE detected, no End PE required.

                    Indices.EndPatientInspEffort.Add(-1);
                }
            }

            return Task.FromResult<int>(0);
        }

        /// <summary>
        /// For each breath, walks back at least one sample from its volume peak until airway
        /// pressure is no longer above the pressure at the effort start, or the effort start is
        /// reached. Example: effort start 40 with pressure 5 and peak 60, where samples 59 to 55
        /// are above 5 and sample 54 equals 5, gives 54.
        /// </summary>
        private static Task FindAirwayPressureEqualsPEEP(ASLBreathIndices Indices, List<int> VolMaxIndices, double[] AirwayPressure, int loopCounter)
        {
            int AirwayPressureEqualPEEPIndex;
            List<int> StartPatientEffortIndices = Indices.StartPatInspEffort;
            for (int i = 0; i < loopCounter; i++)
            {

                AirwayPressureEqualPEEPIndex = VolMaxIndices[i];
                do
                {
                    AirwayPressureEqualPEEPIndex -= 1;
                } while ((AirwayPressureEqualPEEPIndex > StartPatientEffortIndices[i]) && (AirwayPressure[StartPatientEffortIndices[i]] < AirwayPressure[AirwayPressureEqualPEEPIndex]));


                Indices.AirwayPressureEqualsPEEP.Add(AirwayPressureEqualPEEPIndex);

            }
            return Task.FromResult<int>(0);
        }




        /// <summary>
        /// Same backward walk as the Task-returning overload, taking plain arrays for the peaks and
        /// the effort starts.
        /// </summary>
        public static void FindAirwayPressureEqualsPEEP(ASLBreathIndices Indices, int[] VolMaxIndices, int[] StartPatientEffortIndices,
            double[] AirwayPressure, int loopCounter)
        {
            int AirwayPressureEqualPEEPIndex;
            for (int i = 0; i < loopCounter; i++)
            {

                AirwayPressureEqualPEEPIndex = VolMaxIndices[i];
                do
                {
                    AirwayPressureEqualPEEPIndex -= 1;
                } while ((AirwayPressureEqualPEEPIndex > StartPatientEffortIndices[i]) && (AirwayPressure[StartPatientEffortIndices[i]] < AirwayPressure[AirwayPressureEqualPEEPIndex]));


                Indices.AirwayPressureEqualsPEEP.Add(AirwayPressureEqualPEEPIndex);

            }

        }

        /// <summary>
        /// For each breath, records the first lowest airway pressure from the effort start
        /// (inclusive) to the PEEP index (exclusive). When the PEEP index is not after the effort
        /// start, the effort start itself is recorded.
        /// </summary>
        private static Task FindAirwayPressureMinimumIndices(ASLBreathIndices Indices, double[] AirwayPressure, int loopCounter)
        {

            List<int> StartPatientEffortIndices = Indices.StartPatInspEffort;
            List<int> AirwayPressureEqualsPEEPIndex = Indices.AirwayPressureEqualsPEEP;



            for (int i = 0; i < loopCounter; i++)
            {
                int spanLength = AirwayPressureEqualsPEEPIndex[i] - StartPatientEffortIndices[i];
                int AirwayMinIndex = 0;
                if (spanLength > 0)
                {

                    double[] subArray = new double[spanLength];

                    Array.Copy(AirwayPressure, StartPatientEffortIndices[i], subArray, 0, spanLength);

                    double minValue = subArray.Min();

                    AirwayMinIndex = subArray.ToList().IndexOf(minValue);
                }
                Indices.AirwayPressureEqualsMin.Add(AirwayMinIndex + StartPatientEffortIndices[i]);

            }
            return Task.FromResult<int>(0);
        }


        /// <summary>
        /// Emits VolMinIndices.Count − 1 complete breaths. Breath i takes entry i from each list,
        /// its peak from VolMaxIndices, and its end of exhalation from the next breath's
        /// inspiration start, so StartInsp needs one entry more than the others. Example: 3 troughs
        /// give 2 breaths, and breath 1 ends at StartInsp[2].
        /// </summary>
        private static Task<ASLBreathIndices> BuildIndex(ASLBreathIndices Indices, List<int> VolMinIndices, List<int> VolMaxIndices)
        {

            ASLBreathIndices tempIndices = new ASLBreathIndices();

            for (int i = 0; i < VolMinIndices.Count - 1; i++)
            {

                tempIndices.StartPatInspEffort.Add(Indices.StartPatInspEffort[i]);
                tempIndices.PatientEffortDetected.Add(Indices.PatientEffortDetected[i]);
                tempIndices.StartInsp.Add(Indices.StartInsp[i]);
                tempIndices.VolMax.Add(VolMaxIndices[i]);
                tempIndices.StartExp.Add(Indices.StartExp[i]);
                tempIndices.EndExp.Add(Indices.StartInsp[i + 1]);
                tempIndices.AirwayPressureEqualsMin.Add(Indices.AirwayPressureEqualsMin[i]);
                tempIndices.AirwayPressureEqualsPEEP.Add(Indices.AirwayPressureEqualsPEEP[i]);
                tempIndices.EndPatientInspEffort.Add(Indices.EndPatientInspEffort[i]);
                tempIndices.PeakPressure.Add(Indices.PeakPressure[i]);

            }


            return Task.FromResult<ASLBreathIndices>(tempIndices);
        }
    }



}
