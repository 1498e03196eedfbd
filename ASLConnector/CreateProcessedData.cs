/*
 * Turns lists of raw ventilator samples into processed samples. The steps are airway-pressure
 * filtering, a per-breath-file parameter lookup, compression-corrected chamber volumes in mL,
 * chamber pressures and flows taken as differences between samples, then ventilator values and a
 * conversion to the chosen gas condition. ProcessData handles recorded chunks: it smooths
 * pressure, flow and volume with an 11-point moving average and converts with Settings.Conditions.
 * ProcessDataRealtime handles small buffers with no smoothing and a caller-chosen conversion.
 * Static last-volume fields carry flow continuity from one call to the next, and Reset zeroes
 * them. BarometricPressure and AmbientTemp are set during processing and then read by the factor
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ASLConnector
{
   public static class CreateProcessedData
   {
      const Int16 F = 21;
      const Int32 HalfWin = 10;
      private static readonly double[,] g = new double[,]
      {
            {
                    0.04472049689441,
                    0.0231350774829035
            },
            {
                    -0.0248447204968943,
                    0.0027605244996549
            },
            {
                    -0.0500163452108531,
                    -0.0119105405146595
            },
            {
                    -0.0431513566525007,
                    -0.0215118384454769
            },
            {
                    -0.0151529719439263,
                    -0.0266770901782344
            },
            {
                    0.0245293540757264,
                    -0.028040016598369
            },
            {
                    0.0678999288502586,
                    -0.026234338591318
            },
            {
                    0.108416822106417,
                    -0.0218937770425185
            },
            {
                    0.140991865853893,
                    -0.0156520528374075
            },
            {
                    0.161990654385324,
                    -0.00814288686142234
            },
            {
                    0.169232544276292,
                    -1.79514311827509E-18
            },
            {
                    0.161990654385324,
                    0.00814288686142234
            },
            {
                    0.140991865853893,
                    0.0156520528374075
            },
            {
                    0.108416822106417,
                    0.0218937770425185
            },
            {
                    0.0678999288502586,
                    0.026234338591318
            },
            {
                    0.0245293540757264,
                    0.028040016598369
            },
            {
                    -0.0151529719439263,
                    0.0266770901782344
            },
            {
                    -0.0431513566525008,
                    0.0215118384454769
            },
            {
                    -0.0500163452108532,
                    0.0119105405146595
            },
            {
                    -0.0248447204968944,
                    -0.00276052449965492
            },
            {
                    0.04472049689441,
                    -0.0231350774829036
            }
      };

      /// <summary>
      /// Returns a new list with one new RawData per input sample, leaving the input objects
      /// unread-only. Every field is copied unchanged except Flow, which is multiplied by 100.
      /// </summary>
      public static async Task<List<RawData>> ConvertmLtoL(List<RawData> buffer)
      {
         List<RawData> cvtBuffer = new List<RawData>();
         for (int i =0; i < buffer.Count; i++)
         {
            cvtBuffer.Add(new RawData()
            {
               Time = buffer[i].Time,
               AirwayPressure = buffer[i].AirwayPressure,
               MusclePressure = buffer[i].MusclePressure,
               TrachealPressure = buffer[i].TrachealPressure,
               Chamber1Volume = buffer[i].Chamber1Volume,
               Chamber2Volume = buffer[i].Chamber2Volume,
               TotalVolume = buffer[i].TotalVolume,
               TidalVolume = buffer[i].TidalVolume,
               Chamber1Pressure = buffer[i].Chamber1Pressure,
               Chamber2Pressure = buffer[i].Chamber2Pressure,
               Flow = buffer[i].Flow * 100,
               BreathFileNumber = buffer[i].BreathFileNumber,
               Aux1 = buffer[i].Aux1,
               Aux2 = buffer[i].Aux2,
               OxygenSensor = buffer[i].OxygenSensor
            });
         }

         return cvtBuffer;
      }

      /// <summary>
      /// These hold the last sample's volumes from the previous ProcessData call, so the first flow
      /// of a new chunk is differenced against the end of the last chunk.
      /// </summary>
      private static double _lastTotalVolume = 0;
      private static double _lastChamber1Volume = 0;
      private static double _lastChamber2Volume = 0;

      /// <summary>
      /// These are kept apart from the fields used by ProcessData so that realtime and recorded
      /// processing don't disturb each other's flow continuity.
      /// </summary>
      private static double _lastTotalVolumeRealtime = 0;
      private static double _lastChamber1VolumeRealtime = 0;
      private static double _lastChamber2VolumeRealtime = 0;

      /// <summary>
      /// Both are overwritten from the matched VarsForAnalysis during processing and read by the
      /// Get*FactorArray methods. A factor computed before any processing call sees 0 here.
      /// </summary>
      public static double BarometricPressure = 0;
      public static double AmbientTemp = 0;

      /// <summary>
      /// Zeroes both sets of last-volume fields, so the next chunk's first non-zero-time sample has
      /// its flow taken against a volume of 0. BarometricPressure and AmbientTemp are left as they
      /// are.
      /// </summary>
      public static void Reset()
      {
         _lastTotalVolume = 0;
         _lastChamber1Volume = 0;
         _lastChamber2Volume = 0;

         _lastTotalVolumeRealtime = 0;
         _lastChamber1VolumeRealtime = 0;
         _lastChamber2VolumeRealtime = 0;
      }

      public static async Task<ASLProcessedData> ProcessData(List<RawData> data, List<Models.VarsForAnalysis> varsForAnalysis)
      {
         List<Int32> breathIndexes = new List<Int32>();

         // Starting at -1 makes the first sample trigger a parameter lookup. The vars == null
         // check below forces that lookup anyway.
         Double lastBreathFileNumber = -1;

         Models.VarsForAnalysis vars = null;
         Double cylinderDeadspaceInML = 0;

         // Added for ventilator H43 ACCURATE calculations
         Double kPaToCmH2O = 10.1971621;
         // These values depend only on the current VarsForAnalysis, so they are recomputed just
         // when the breath file changes and then reused for every sample of that file.
         Double cylinderPressureVol = 0;
         Double pressureInCylindersLeft = 0;
         Double pressureInCylindersRight = 0;
         Double scaledPbaro = 0;
         //End added for H43 calculations

         PressureFilters pressureFilter = PressureFilters.MOVINGAVERAGE;

         // Apply pressure filter to raw data and store in ProcessedData array (list)
         List<ProcessedData> processedData = new List<ProcessedData>();

         // With the filter fixed at MOVINGAVERAGE, airway pressure is smoothed before any volume
         // math. Each case has to add exactly one entry per input sample, because the loop below
         // writes processedData[i] for each data[i].
         switch (pressureFilter)
         {
            case PressureFilters.NONE:
               for (int i = 0; i < data.Count; i++)
               {
                  processedData.Add(new ProcessedData()
                  {
                     AirwayPressure = data[i].AirwayPressure
                  });
               }
               break;
            case PressureFilters.MOVINGAVERAGE:
               // MovingAverageFilter returns an array the same length as its input, so the entries
               // line up one to one with data.
               Double[] pressData = MovingAverageFilter(data.Select(x => x.AirwayPressure).ToList(), 11);
               for (int i = 0; i < pressData.Length; i ++)
               {
                  processedData.Add(new ProcessedData()
                  {
                     AirwayPressure = pressData[i]
                  });
               }
               break;
            default:
               break;
         }

         // Update ProcessedData with raw data
         for (int i = 0; i < data.Count; i++)
         {
            Double currentBreathFileTime = data[i].Time;
            Double currentBreathFileNumber = data[i].BreathFileNumber;

            Double airwayPressure = data[i].AirwayPressure;
            Double ch1Pressure = data[i].Chamber1Pressure;
            Double ch2Pressure = data[i].Chamber2Pressure;
            Double musclePressure = data[i].MusclePressure;
            Double tracheaPressure = data[i].TrachealPressure;
            Double chamber1Volume = data[i].Chamber1Volume;
            Double chamber2Volume = data[i].Chamber2Volume;

            Double patientVolume = chamber1Volume + chamber2Volume;
            Double TidVol = patientVolume;
            Double CalcPatientVol;
            Double CalcGas;

            // Calculate the equivalent volume with the cylinder (spirometry) -- done once per new breath in breath file

            if (varsForAnalysis.Count > 0)
            {
               // The lookup runs only when the breath file number changes. An unmatched number
               // falls back to the first entry, so every breath file ends up with some parameters.
               if (currentBreathFileNumber != lastBreathFileNumber ||
                   vars == null)
               {
                  // FirstOrDefault picks the first match, so when BreathFileNum values repeat, the
                  // earlier entry wins.
                  Models.VarsForAnalysis foundVar = varsForAnalysis.FirstOrDefault(var => var.BreathFileNum == currentBreathFileNumber);
                  if (foundVar == null)
                     foundVar = varsForAnalysis.First();

                  if (foundVar != null)
                  {
                     vars = foundVar;
                     lastBreathFileNumber = currentBreathFileNumber;

                     // Deadspace is the cylinder deadspace plus URC. It is added to the patient
                     // volume when the compression volume is computed.
                     cylinderDeadspaceInML = vars.CylinderDeadspace + vars.URC;

                     // Added for H43 analysis calculations
                     cylinderPressureVol = cylinderDeadspaceInML / (vars.Pbaro * 0.0203946);
                     // Each chamber's pressure divisor is its own compliance value plus a shared
                     // term derived from deadspace and barometric pressure.
                     pressureInCylindersLeft = vars.CLeft + cylinderPressureVol;
                     pressureInCylindersRight = vars.CRight + cylinderPressureVol;
                     // Barometric pressure is converted from kPa to cmH2O with the factor above,
                     // so dividing airway pressure by it gives a unitless compression ratio.
                     scaledPbaro = vars.Pbaro * kPaToCmH2O;

                     // These statics are what PerformVolumeConversions later uses through the
                     // factor methods. When several breath files appear in one chunk, the last one
                     // matched decides them.
                     AmbientTemp = vars.GasTemp;
                     BarometricPressure = vars.Pbaro;
                  }
               }
            }

            Double chamber1_percentage = 0;
            // Flows below are volume differences in L divided by dt. For example, a SamplePeriod
            // of 0.01 gives dt = 0.01/60, so a step of 0.001 L between samples yields a flow of 6.
            Double dt = vars.SamplePeriod / 60.0;

            // Apply pressure to raw data and store in ProcessedData array (list)
            processedData[i].Time = currentBreathFileTime;
            processedData[i].BreathFileNumber = currentBreathFileNumber;
            // CalcGas scales deadspace plus patient volume by airway pressure over scaled
            // barometric pressure. For example, (0.1 + 0.5) × (20 / 1000) = 0.012.
            processedData[i].MusclePressure = musclePressure;

            // Calculate Gas (patient) compression using H43 formula
            CalcGas = (cylinderDeadspaceInML + patientVolume) * (processedData[i].AirwayPressure / scaledPbaro);
            // Calculate corrected Patient Volume (tidVol) using H43 formula
            CalcPatientVol = CalcGas;

            // Now add tidVol to each of the chambers
            if (patientVolume == 0)
            {
               // With no patient volume, total and tidal volume are forced to 0. The chamber
               // volumes below are still computed: chamber 1 gets only its raw volume, and chamber
               // 2 gets all of CalcPatientVol.
               processedData[i].TotalVolume = 0;
               processedData[i].TidalVolume = 0;
            }
            else
            {
               // convert totalVolume that is in L  to mL!
               processedData[i].TotalVolume = (patientVolume + CalcPatientVol) * 1000;
               // Both TotalVolume and TidalVolume add CalcPatientVol to a volume in L and then
               // scale by 1000. For example, with patientVolume 0.5 and CalcPatientVol 0.012,
               // TotalVolume = 512. Here TidVol equals patientVolume, so both come out the same.
               processedData[i].TidalVolume = (TidVol + CalcPatientVol) * 1000;
            }
            // Chamber 1's share of the patient volume decides how the compression volume is split
            // between the chambers. The check guards against dividing by 0.
            chamber1_percentage = patientVolume == 0 ? 0 : chamber1Volume / patientVolume;

            // For example, with ch1 0.3, ch2 0.2 and CalcPatientVol 0.01, the share is 0.6.
            // Chamber1Volume = (0.006 + 0.3) × 1000 = 306 and Chamber2Volume = (0.004 + 0.2) ×
            // 1000 = 204, which sum to the total of 510.
            processedData[i].Chamber1Volume = (chamber1_percentage * CalcPatientVol + chamber1Volume) * 1000;
            processedData[i].Chamber2Volume = (CalcPatientVol - chamber1_percentage * CalcPatientVol +
                                                 chamber2Volume) * 1000;
            // Each chamber pressure is its corrected volume in mL divided by that chamber's
            // pressure divisor, plus the muscle pressure.
            processedData[i].Chamber1Pressure = processedData[i].Chamber1Volume / pressureInCylindersLeft + musclePressure;
            processedData[i].Chamber2Pressure = processedData[i].Chamber2Volume / pressureInCylindersRight + musclePressure;

            // A sample with Time 0 is differenced against the chunk's first sample, which gives
            // flow 0 when it is that first sample. Any other sample uses the volume saved from the
            // previous sample, even across calls.
            if (processedData[i].Time == 0 || processedData[i].Time == 0)
            {
               processedData[i].TotalFlow = 1/(dt) * ((processedData[i].TotalVolume / 1000.0) - (processedData[0].TotalVolume / 1000.0));
               processedData[i].Chamber1Flow = 1 / (dt) * ((processedData[i].Chamber1Volume / 1000.0) - (processedData[0].Chamber1Volume / 1000.0));
               processedData[i].Chamber2Flow = 1 / (dt) * ((processedData[i].Chamber2Volume / 1000.0) - (processedData[0].Chamber2Volume / 1000.0));
            }
            else
            {              
               // After Reset, a first non-zero-time sample is differenced against 0, so its flow
               // is its whole volume divided by dt.
               processedData[i].TotalFlow = 1 / (dt ) * ((processedData[i].TotalVolume / 1000.0) - (_lastTotalVolume / 1000.0));
               processedData[i].Chamber1Flow = 1 / (dt) * ((processedData[i].Chamber1Volume / 1000.0) - (_lastChamber1Volume / 1000.0));
               processedData[i].Chamber2Flow = 1 / (dt) * ((processedData[i].Chamber2Volume / 1000.0) - (_lastChamber2Volume / 1000.0));
            }

            // Update for next iteration
            _lastTotalVolume = processedData[i].TotalVolume;
            // These assignments run after every sample, so when the loop ends they hold this
            // chunk's last volumes for the next ProcessData call.
            _lastChamber1Volume = processedData[i].Chamber1Volume;
            _lastChamber2Volume = processedData[i].Chamber2Volume;
         }

         // Moving average of TotalFlow
         Double[] totalFlow = MovingAverageFilter(processedData.Select(x => x.TotalFlow).ToList(), 11);
         // Flows were already computed from unsmoothed volumes before this point. Only TotalFlow
         // and TotalVolume are smoothed here; the chamber values and TidalVolume keep their raw
         // sample-to-sample form.
         for (int i = 0; i < totalFlow.Length; i++)
         {
            processedData[i].TotalFlow = totalFlow[i];
         }

         // Averaging TotalVolume-window
         Double[] totalVol = MovingAverageFilter(processedData.Select(x => x.TotalVolume).ToList(), 11);
         // TotalVolume is smoothed after the flow loop, so the values saved in _lastTotalVolume
         // are the unsmoothed ones.
         for (int i = 0; i < totalVol.Length; i++)
         {
            processedData[i].TotalVolume = totalVol[i];
         }

         // Ventilator values use the vars from the last sample processed. They are computed before
         // the conversion, so ApplyConversion also scales VentVolume and VentFlow.
         GetVentParams(processedData, vars);
         // The condition comes from Settings.Conditions here, while the realtime path takes it as
         // a parameter.
         PerformVolumeConversions(processedData, Settings.Conditions);
         
         return new ASLProcessedData(processedData);
      }

      //added for "realtime" data. No need to process 60 second chunks of "offline" processes, 
      //just handle a small buffer, process it, and pass along!
      public static async Task<ASLProcessedData> ProcessDataRealtime(List<RawData> data, List<Models.VarsForAnalysis> varsForAnalysis, ushort volumeConversion)
      {
         // Follows the same steps as ProcessData with a few differences. There is no pressure
         // smoothing and no final flow or volume smoothing. Tidal volume comes from the raw
         // TidalVolume. Zero-time samples zero all volumes. Separate realtime last-volume fields
         // are used.
         List<Int32> breathIndexes = new List<Int32>();

         Double lastBreathFileNumber = -1;
         Models.VarsForAnalysis vars = null;
         double cylinderDeadspaceInML = 0;

         // Added for ventilator H43 ACCURATE calculations
         Double kPaToCmH2O = 10.1971621;
         Double cylinderPressureVol = 0;
         Double pressureInCylindersLeft = 0;
         Double pressureInCylindersRight = 0;
         Double scaledPbaro = 0;
         //End added for H43 calculations

         PressureFilters pressureFilter = PressureFilters.NONE;

         // Apply pressure filter to raw data and store in ProcessedData array (list)
         List<ProcessedData> processedData = new List<ProcessedData>();
         // With the filter fixed at NONE, the raw airway pressure is used directly.
         switch (pressureFilter)
         {
            case PressureFilters.NONE:
               for (int i = 0; i < data.Count(); i++)
               {
                  processedData.Add(new ProcessedData()
                  {
                     AirwayPressure = data[i].AirwayPressure
                  });
               }
               break;
            case PressureFilters.MOVINGAVERAGE:
               Double[] pressData = MovingAverageFilter(data.Select(x => x.AirwayPressure).ToList(), 11);
               for (int i = 0; i < pressData.Length; i++)
               {
                  processedData.Add(new ProcessedData()
                  {
                     AirwayPressure = pressData[i]
                  });
               }
               break;
            default:
               break;
         }

         // Update ProcessedData with raw data

         for (int i = 0; i < data.Count(); i++)
         {
            Double currentBreathFileTime = data[i].Time;
            Double currentBreathFileNumber = data[i].BreathFileNumber;
            Double airwayPressure = data[i].AirwayPressure;
            Double ch1Pressure = data[i].Chamber1Pressure;
            Double ch2Pressure = data[i].Chamber2Pressure;
            Double musclePressure = data[i].MusclePressure;
            Double tracheaPressure = data[i].TrachealPressure;
            Double ch1Volume = data[i].Chamber1Volume;
            Double ch2Volume = data[i].Chamber2Volume;

            Double patientVolume = ch1Volume + ch2Volume;
            // Unlike the recorded path, tidal volume starts from the sample's own TidalVolume
            // rather than from the sum of the chamber volumes.
            Double TidVol = data[i].TidalVolume;

            // Calculate the equivalent volume with the cylinder (spirometry) -- done once per new breath in breath file
            Double CalcPatientVol;
            Double CalcGas;

            // When a new breath file number has no match and vars is already set, nothing changes.
            // lastBreathFileNumber keeps its old value, so the lookup is retried on each following
            // sample until a match is found.
            if (currentBreathFileNumber != lastBreathFileNumber)
            {
               Models.VarsForAnalysis foundVar = varsForAnalysis.FirstOrDefault(var => var.BreathFileNum == currentBreathFileNumber);
               // With no vars yet, the first entry is used, as on the recorded path.
               if (foundVar == null && vars == null)
                  foundVar = varsForAnalysis.FirstOrDefault();

               if (foundVar != null)
               {
                  vars = foundVar;
                  lastBreathFileNumber = currentBreathFileNumber;

                  cylinderDeadspaceInML = vars.CylinderDeadspace + vars.URC;

                  // Added for H43 analysis calculations
                  cylinderPressureVol = cylinderDeadspaceInML / (vars.Pbaro * 0.0203946) ;
                  // These values are derived the same way as in ProcessData and are held until the
                  // next matched breath file.
                  pressureInCylindersLeft = vars.CLeft + cylinderPressureVol;
                  pressureInCylindersRight = vars.CRight + cylinderPressureVol;
                  scaledPbaro = vars.Pbaro * kPaToCmH2O;

                  // These statics feed the conversion factors applied at the end of this call.
                  BarometricPressure = vars.Pbaro;
                  AmbientTemp = vars.GasTemp;
               }
            }

            Double chamber1_percentage = 0;
            // The sample period comes from the currently matched vars, so dt can change between
            // breath files within one buffer.
            Double dt = vars.SamplePeriod / 60.0;

            // Apply pressure to raw data and store in ProcessedData array (list)
            processedData[i].Time = currentBreathFileTime;
            processedData[i].BreathFileNumber = currentBreathFileNumber;
            processedData[i].MusclePressure = musclePressure;

            // Calculate Gas (patient) compression using H43 formula
            CalcGas = (cylinderDeadspaceInML + patientVolume) * (processedData[i].AirwayPressure / scaledPbaro);
            // Calculate corrected Patient Volume (tidVol) using H43 formula
            CalcPatientVol = CalcGas;

            // Now add tidVol to each of the chambers
            if (patientVolume == 0 || processedData[i].Time == 0)
            {
               // Zeroing here includes the chamber volumes, so the chamber pressures below reduce
               // to musclePressure for these samples.
               processedData[i].TotalVolume = 0;
               processedData[i].TidalVolume = 0;
               processedData[i].Chamber1Volume = 0;
               processedData[i].Chamber2Volume = 0;
            }
            else
            {
               // convert totalVolume that is in L  to mL!
               double totalVolMl = (patientVolume + CalcPatientVol) * 1000;
               processedData[i].TotalVolume = totalVolMl;
               double tidVolMl = (TidVol + CalcPatientVol) * 1000;
               processedData[i].TidalVolume = tidVolMl;

               // patientVolume is non-zero in this branch, so the division is defined. The split
               // follows the same example as in ProcessData.
               chamber1_percentage = ch1Volume / patientVolume;
               processedData[i].Chamber1Volume = (chamber1_percentage * CalcPatientVol + ch1Volume) * 1000;
               processedData[i].Chamber2Volume = (CalcPatientVol - chamber1_percentage * CalcPatientVol +
                                                   ch2Volume) * 1000;
            }

            // The pressure divisors are the ones from the breath file matched most recently.
            processedData[i].Chamber1Pressure = processedData[i].Chamber1Volume / pressureInCylindersLeft + musclePressure;
            processedData[i].Chamber2Pressure = processedData[i].Chamber2Volume / pressureInCylindersRight + musclePressure;

            // A zero-time sample is compared with the buffer's first entry, which gives flow 0
            // when it is that entry. Otherwise the flow is taken against the realtime volume saved
            // from the previous sample, possibly from the previous buffer.
            if (processedData[i].Time == 0)
            {
               processedData[i].TotalFlow = 1 / (dt ) * ((processedData[i].TotalVolume / 1000) - (processedData[0].TotalVolume / 1000));
               processedData[i].Chamber1Flow = 1 / (dt) * ((processedData[i].Chamber1Volume / 1000) - (processedData[0].Chamber1Volume / 1000));
               processedData[i].Chamber2Flow = 1 / (dt) * ((processedData[i].Chamber2Volume / 1000) - (processedData[0].Chamber2Volume / 1000));
            }
            else
            {
               processedData[i].TotalFlow = 1 / (dt ) * ((processedData[i].TotalVolume / 1000) - (_lastTotalVolumeRealtime / 1000));
               processedData[i].Chamber1Flow = 1 / (dt) * ((processedData[i].Chamber1Volume / 1000) - (_lastChamber1VolumeRealtime / 1000));
               processedData[i].Chamber2Flow = 1 / (dt) * ((processedData[i].Chamber2Volume / 1000) - (_lastChamber2VolumeRealtime / 1000));
            }

            // Update for next iteration
            _lastTotalVolumeRealtime = processedData[i].TotalVolume;
            // Updated after each sample, so the next buffer's first flow continues from this
            // buffer's last volumes.
            _lastChamber1VolumeRealtime = processedData[i].Chamber1Volume;
            _lastChamber2VolumeRealtime = processedData[i].Chamber2Volume;
         }


         GetVentParams(processedData, vars);
         // volumeConversion is compared against Settings.ConditionsEnum values in
         // PerformVolumeConversions.
         PerformVolumeConversions(processedData, volumeConversion);
         return new ASLProcessedData(processedData);
      }

      /// <summary>
      /// Fills VentVolume, VentFlow and VentPressure for each sample. VentFlow is differenced
      /// against the previous sample within this list only, with no state carried across calls.
      /// </summary>
      private static void GetVentParams(List<ProcessedData> processedData, Models.VarsForAnalysis vars)
      {
         // With compVolMl at 0, VentVolume equals TotalVolume. Both flow coefficients are 1, so
         // either branch adds VentFlow/60 to AirwayPressure.
         Double compVolMl = 0;
         Double lastUncompVol = 0; 
         Double ventFlowLpmDeadspace = 1;
         Double ventFlowLpmValue = 1;
         Double dt = vars.SamplePeriod / 60.0;

         for (int i = 0; i < processedData.Count; i++)
         {
            // This runs after ProcessData's smoothing, so VentVolume follows the smoothed
            // TotalVolume there.
            processedData[i].VentVolume = processedData[i].AirwayPressure*compVolMl + processedData[i].TotalVolume; 
            // The first sample has no predecessor, so its VentFlow is 0 rather than a difference
            // against stale state.
            if (i > 0)
            {
               processedData[i].VentFlow = 1 / dt * ((processedData[i].VentVolume / 1000) - (lastUncompVol / 1000));
            }
            else
            {
               processedData[i].VentFlow = 0;
            }
            // For example, a VentFlow of 6 adds 6 × 1/60 = 0.1 to the airway pressure.
            if (processedData[i].VentFlow >= 0)
            {
               processedData[i].VentPressure = processedData[i].VentFlow * (ventFlowLpmDeadspace / 60) + processedData[i].AirwayPressure;
            }
            else
            {
               processedData[i].VentPressure = processedData[i].VentFlow * (ventFlowLpmValue / 60) + processedData[i].AirwayPressure;
            }

            lastUncompVol = processedData[i].VentVolume;
         }
      }

      /// <summary>
      /// Converts volumes and flows in place to the chosen Settings.ConditionsEnum. AM leaves the data
      /// as measured; a value not listed leaves all-zero factors, as DataHandler.CalculateVolumeAsMeasured does.
      /// </summary>
      private static void PerformVolumeConversions(List<ProcessedData> processedData, ushort volumeConversion)
      {
         // The array starts at zeros and is replaced only in a matching case. A factor array must
         // have one entry per sample, since ApplyConversion indexes it by sample.
         double[] conversionFactor = new double[processedData.Count()];
         // AM returns before any factor is built, so the values stay exactly as measured.
         if (volumeConversion == (ushort)Settings.ConditionsEnum.AM)
         {
            return;
         }
         switch (volumeConversion)
         {
            case (ushort)Settings.ConditionsEnum.BTPS:
               conversionFactor = GetBTPSFactorArray(processedData);
               break;
            case (ushort)Settings.ConditionsEnum.STPD:
               conversionFactor = GetSTPDFactorArray(processedData);
               break;
            case (ushort)Settings.ConditionsEnum.SPD_T20:
               conversionFactor = GetSPD_T20FactorArray(processedData);
               break;
            case (ushort)Settings.ConditionsEnum.ATPD:
               conversionFactor = GetATPDFactorArray(processedData);
               break;
         }
         ApplyConversion(conversionFactor, processedData);
      }

      private static void GetBreathIndices(List<ProcessedData> processedData,
          double BreathStartVolThreshold,
          double ExpStartVolumeThreshold,
          bool lastPoint)
      {
         if (processedData.ElementAt(0).Time == 0)
         {
            processedData.ElementAt(0).TotalVolume = processedData.ElementAt(0).TotalVolume + (BreathStartVolThreshold + 1);
         }

         if (lastPoint == true)
         {
            processedData.ElementAt(processedData.Count()-1).TotalVolume = processedData.ElementAt(processedData.Count() - 1).TotalVolume + (BreathStartVolThreshold + 1);
         }
      }

      /// <summary>
      /// Returns one factor per sample, because each one includes that sample's airway pressure. It
      /// uses the static BarometricPressure and AmbientTemp. bodyTemperature is 37 plus 273.15.
      /// The denominator becomes 0 when the scaled pressure equals Pvgas.
      /// </summary>
      public static double[] GetBTPSFactorArray(List<ProcessedData> processedData)
      {
         double[] array = new double[processedData.Count()];
         // Multiplying by 7.500615613 converts kPa to mmHg. Below, airway pressure in cmH2O is
         // converted with 0.73555912101 mmHg per cmH2O and added to it.
         double pbaroMmHg = BarometricPressure * 7.500615613;
         double absoluteTemperature = 273.15;
         double bodyTemperature = 310.15;
         double Pvgas = 47.0;
         double ambientTemperature = AmbientTemp + absoluteTemperature;

         for (int i = 0; i < processedData.Count(); i++)
         {
            // For example, at 101.325 kPa (760 mmHg), 20 °C and 0 airway pressure, the factor is
            // 760/713 × 310.15/293.15 ≈ 1.128.
            array[i] = (processedData[i].AirwayPressure * .73555912101 + pbaroMmHg) / (pbaroMmHg - Pvgas) * (bodyTemperature / ambientTemperature);
         }

         return array;
      }

      /// <summary>
      /// Scales to 0 °C and 760 mmHg using absolute pressure (barometric plus airway) and ambient
      /// temperature. No water-vapour term is subtracted here.
      /// </summary>
      public static double[] GetSTPDFactorArray(List<ProcessedData> processedData)
      {
         double[] array = new double[processedData.Count()];
         double pbaroMmHg = BarometricPressure * 7.500615613;
         double absoluteTemperature = 273.15;
         double ambientTemperature = AmbientTemp + absoluteTemperature;
         double standardPressure = 760.0;
         double standardTemperature = absoluteTemperature;

         for (int i = 0; i < processedData.Count(); i++)
         {
            // For example, at 760 mmHg, 20 °C and 0 airway pressure, the factor is 760 × 273.15 /
            // (293.15 × 760) ≈ 0.932.
            array[i] = (processedData[i].AirwayPressure * .73555912101 + pbaroMmHg) * (standardTemperature) / (ambientTemperature * standardPressure);
         }

         return array;
      }

      /// <summary>
      /// Same as STPD but referenced to 20 °C. At 760 mmHg, 20 °C ambient and 0 airway pressure,
      /// the factor is exactly 1.
      /// </summary>
      public static double[] GetSPD_T20FactorArray(List<ProcessedData> processedData)
      {
         double[] array = new double[processedData.Count()];
         double pbaroMmHg = BarometricPressure * 7.500615613;
         double absoluteTemperature = 273.15;
         double ambientTemperature = AmbientTemp + absoluteTemperature;
         double standardTemperature = 20.0 + absoluteTemperature;
         double standardPressure = 760.0;

         for (int i = 0; i < processedData.Count(); i++)
         {
            // A higher airway pressure raises the factor. For example, 20 cmH2O adds about 14.7
            // mmHg to the numerator.
            array[i] = (processedData[i].AirwayPressure * .73555912101 + pbaroMmHg) * standardTemperature / (ambientTemperature * standardPressure);
         }

         return array;
      }

      /// <summary>
      /// Keeps ambient temperature and only corrects for airway pressure relative to barometric
      /// pressure. When BarometricPressure is still 0, the division gives infinity or NaN.
      /// </summary>
      public static double[] GetATPDFactorArray(List<ProcessedData> processedData)
      {
         double[] array = new double[processedData.Count()];
         double pbaroMmHg = BarometricPressure * 7.500615613;

         for (int i = 0; i < processedData.Count(); i++)
         {
            // For example, 20 cmH2O (≈14.71 mmHg) at 760 mmHg gives 774.71 / 760 ≈ 1.019, and 0
            // cmH2O gives exactly 1.
            array[i] = (processedData[i].AirwayPressure * .73555912101 + pbaroMmHg) / pbaroMmHg;
         }

         return array;
      }

      /// <summary>
      /// Multiplies each sample's volumes and flows in place by that sample's factor, leaving the
      /// pressures untouched. conversionFactor needs at least as many entries as processedData.
      /// </summary>
      private static void ApplyConversion(double[] conversionFactor, List<ProcessedData> processedData)
      {
         for (int i = 0; i < processedData.Count(); i++)
         {
            processedData[i].VolumeCompInFRC = processedData[i].VolumeCompInFRC * conversionFactor[i];
            processedData[i].TotalVolume = processedData[i].TotalVolume * conversionFactor[i];
            processedData[i].TidalVolume = processedData[i].TidalVolume * conversionFactor[i];
            processedData[i].TotalFlow = processedData[i].TotalFlow * conversionFactor[i];

            processedData[i].Chamber1Volume = processedData[i].Chamber1Volume * conversionFactor[i];
            processedData[i].Chamber2Volume = processedData[i].Chamber2Volume * conversionFactor[i];

            processedData[i].Chamber1Flow = processedData[i].Chamber1Flow * conversionFactor[i];
            processedData[i].Chamber2Flow = processedData[i].Chamber2Flow * conversionFactor[i];

            processedData[i].VentVolume = processedData[i].VentVolume * conversionFactor[i];
            processedData[i].VentFlow = processedData[i].VentFlow * conversionFactor[i];
         }
      }

      /// <summary>
      /// Returns an array the same length as data. Points 0–4 and the last six use shrinking or
      /// extrapolated windows. At least three samples are needed, because tmp[0] and tmp[Count-1]
      /// read two neighbours.
      /// </summary>
      private static Double[] MovingAverageFilter(List<Double> data, Int32 period)
      {
         Double[] v = new Double[data.Count];
         Double[] tmp = new Double[data.Count];


         // Interior points 5 to Count-7 average period values starting five before i. With period
         // 11, that window is centred on i. Another period lengthens the window but keeps its
         // start.
         for (int i = 5; i < data.Count - 6; i++)
         {
            if (i + 5 < data.Count)
            {
               tmp[i] = data.GetRange(i - 5, period).Average();
            }
         }

         List<Double> firstSamples = new List<Double>();

         // firstSamples holds the first 9 samples, padded with 0 from index Count - 1 onward, so the GetRange
         // calls below always find enough elements.
         for (int j = 0; j < 9; j++)
         {
            if (j < (data.Count - 1))
               firstSamples.Add(data[j]);
            else
               firstSamples.Add(0);
         }

         // Points 1 to 4 average the first 3, 5, 7 and 9 samples, each window centred on its
         // point. The condition stops early on very short input.
         for (int i = 1; i < 5 && tmp.Length - 1 > i; i++)
         {
            if (tmp.Length >= i + 1)
            {
               tmp[i] = firstSamples.GetRange(0, i * 2 + 1).Average();
            }
         }

         // Point 0 is a linear extrapolation from points 1 and 2. For example, with tmp[1]=4 and
         // tmp[2]=5, tmp[0]=3.
         tmp[0] = tmp[1] + (tmp[1] - tmp[2]);

         List<Double> lastSamples = new List<Double>();

         // lastSamples holds the last 11 samples in order, with zeros in front when there are fewer than 11.
         for (int k = 11; k > 0; k--)
         {
            if (data.Count - k >= 0)
               lastSamples.Add(data[data.Count - k]);
            else
               lastSamples.Add(0);
         }

         // Points Count-6 to Count-2 average the last 2i-1 values of lastSamples, so the windows shrink
         // from 11 to 3 values, each centred on point Count-i.
         for (int i = 6; i > 1; i--)
         {
            // This loop runs after the head loop, so on short input its values overwrite any head
            // value at the same index.
            if (data.Count - i >=0)
               tmp[data.Count - i] = lastSamples.GetRange(11 - (i * 2 - 1), i * 2 - 1).Average();
         }

         // The last point is extrapolated linearly from the two before it. For example, with
         // tmp[Count-3]=5 and tmp[Count-2]=4, it becomes 3.
         if (data.Count - 1 >= 0)
            tmp[data.Count - 1] = tmp[data.Count - 2] - (tmp[data.Count - 3] - tmp[data.Count - 2]);

         return tmp;
      }

      /// <summary>
      /// Names the pressure treatments ProcessData and ProcessDataRealtime can apply. Each method
      /// fixes its choice in a local before its switch.
      /// </summary>
      public enum PressureFilters
      {
         NONE = 0,
         MOVINGAVERAGE = 1,
         BUTTERWORTH = 2
      }
   }
}
