using ASLFileHandler;
using IngMar.SDK.DataModels.ASLData;
using System;
using System.Collections.Generic;

namespace ASLConnector
{
    /// <summary>
    /// Static class containing the filtering logic for the continuous data.
    /// </summary>
    public static class FilteredDataHandler
    {
        public static event NewContinuousDataEventHandler? NewDataEvent;
        private static ToProcessHandler subscriptions;
        /// <summary>
        /// F is the window length, 2 * HalfWin + 1 = 21, and matches the 21 rows of g; each row is
        /// one tap of the window.
        /// </summary>
        private const short F = 21;
        /// <summary>
        /// Each output sample needs HalfWin input rows before it and HalfWin after it, so published
        /// samples lag the newest input by HalfWin rows.
        /// </summary>
        private const int HalfWin = 10;
        /// <summary>
        /// Column 0 holds the weights for smoothing a signal. Column 1 holds the weights for
        /// deriving flows from volumes. Both are indexed by the tap position f, from 0 to 20.
        /// </summary>
        private static readonly double[,] g =
        {
            { 0.04472049689441,        0.0231350774829035 },
            { -0.0248447204968943,      0.0027605244996549 },
            { -0.0500163452108531,      -0.0119105405146595 },
            { -0.0431513566525007,      -0.0215118384454769 },
            { -0.0151529719439263,      -0.0266770901782344 },
            { 0.0245293540757264,       -0.028040016598369 },
            { 0.0678999288502586,       -0.026234338591318 },
            { 0.108416822106417,        -0.0218937770425185 },
            { 0.140991865853893,        -0.0156520528374075 },
            { 0.161990654385324,        -0.00814288686142234 },
            { 0.169232544276292,        -1.79514311827509E-18 },
            { 0.161990654385324,        0.00814288686142234 },
            { 0.140991865853893,        0.0156520528374075 },
            { 0.108416822106417,        0.0218937770425185 },
            { 0.0678999288502586,       0.026234338591318 },
            { 0.0245293540757264,       0.028040016598369 },
            { -0.0151529719439263,      0.0266770901782344 },
            { -0.0431513566525008,      0.0215118384454769 },
            { -0.0500163452108532,      0.0119105405146595 },
            { -0.0248447204968944,      -0.00276052449965492 },
            { 0.04472049689441,         -0.0231350774829036 },
        };
        /// <summary>
        /// Holds the last 2 * HalfWin input rows (14 columns) so the next call can filter across
        /// the chunk boundary.
        /// </summary>
        private static double[,] last_window;
        /// <summary>
        /// Index where the next call's first output sample starts, so downsampling stays on one
        /// grid across calls.
        /// </summary>
        private static byte sample_offset;
        private static bool computation_needed;
        private static string manikinType;
        private static int take;

        /// <summary>
        /// A ToProcessHandler containing the data to be filtered and the dataInfo for it.
        /// </summary>
        public static ToProcessHandler Subscriptions { get { return subscriptions; } }

        /// <summary>
        /// Initializes the filter state.
        /// </summary>
        static FilteredDataHandler()
        {
            subscriptions = new ToProcessHandler(Settings.ProcessedValues, Settings.ContinuousDataInfo);
            // Every DataArray passed to DoFilterData must have 14 columns, because concatenation
            // copies only this array's column count.
            last_window = new double[2 * HalfWin, Settings.RawValues];
            sample_offset = 0;
            computation_needed = false;
            take = 100;
            // Keeps computation_needed in step with the subscriptions so DoFilterData can skip
            // work when nobody listens.
            Subscriptions.ChangeEvent += ComputationNeeded;
            MainHandler.BridgeClient.ManikinTypeChange += LLEAPConnector_ManikinTypeChange;
        }

        private static void LLEAPConnector_ManikinTypeChange(object? sender, EventArgs e)
        {
            manikinType = MainHandler.BridgeClient.ManikinAge;
            MainHandler.ASLLogger.Log("BreathbyBreath", "Manikin type is " + manikinType);
        }

        private static void OnNewData(NewContinuousDataEventArgs e)
        {
            NewDataEvent?.Invoke(null, e);
        }

        private static void ComputationNeeded(object? sender, System.EventArgs e)
        {
            // Recomputed from scratch each time: true only while at least one value is subscribed.
            computation_needed = false;
            foreach (bool sub in subscriptions.ToProcess)
            {
                if (sub)
                {
                    computation_needed = true;
                }
            }
        }

        /// <summary>
        /// Filters the given data and publishes it through the NewDataEvent.
        /// </summary>
        /// <param name="DataArray">The data array containing the data.</param>
        public static void DoFilterData(double[,] DataArray)
        {
            // Check if we don't need to do computation
            if (!computation_needed)
            {
                return;
            }

            // Initialize some stuff
            int downsample_factor = Settings.SamplingRate / Settings.DisplayRate;
            // Output row count. Example: 105 new rows, sample_offset 3, factor 10 gives ceil(102 /
            // 10) = 11 rows. Columns match the current subscription count.
            double[,] output_matrix = new double[(ushort)Math.Ceiling((double)(DataArray.GetLength(0) - sample_offset) / downsample_factor), subscriptions.NeededColumns];

            // Retrieve the last window and concatenate it with the new data
            DataArray = ConcatenateRows(last_window, DataArray);
            // Saved after concatenation, so the stored window is the tail of old plus new data.
            WriteLastWindow(DataArray);

            // Do the filtering
            int count = 0, out_cnt = 0;
            double totalFlow = 0;
            int airwayPressureColumn = 0;
            int i;

            // Starts HalfWin rows in and stops HalfWin rows before the end, so every window lies
            // inside the array. Steps by the downsample factor.
            for (i = HalfWin + sample_offset; i < DataArray.GetLength(0) - HalfWin; i += downsample_factor)
            {
                count = 0;

                // j runs over the 21 rows centred on i. f picks the matching row of g.
                for (int j = i - HalfWin, f = 0; j < i + HalfWin + 1; j++, f++)
                {
                    // Output column positions are recounted for every tap. This order must match
                    // PositionMap, which sorts columns by value number.
                    count = 0;

                    // time
                    if (subscriptions.ToProcess[(int)ValueLabel.Time])
                    {
                        count++;
                    }

                    // Columns at location 1-8 are filtered with g(1)
                    // pawp, pmus, Pvent, V1, V2, Vtot, P1, P2
                    for (int k = 1; k < 9; k++)
                    {
                        if (subscriptions.ToProcess[k])
                        {
                            output_matrix[out_cnt, count] = output_matrix[out_cnt, count] + g[f, 0] * DataArray[j, k];
                            if (k == (int)ValueLabel.AirwayPressure)
                            {
                                // Remembers the airway pressure column so the compensation can be
                                // added to it later.
                                airwayPressureColumn = count;
                            }

                            count++;
                        }
                    }

                    // BreathFileNumber
                    if (subscriptions.ToProcess[(int)ValueLabel.BreathFileNumber])
                    {
                        count++;
                    }

                    // Column at location 10 is filtered with g(1)
                    // TidalVolume
                    if (subscriptions.ToProcess[(int)ValueLabel.TidalVolume])
                    {
                        output_matrix[out_cnt, subscriptions.PositionMap[(int)ValueLabel.TidalVolume]] = output_matrix[out_cnt, subscriptions.PositionMap[(int)ValueLabel.TidalVolume]] + g[f, 0] * DataArray[j, (int)ValueLabel.TidalVolume];
                        count++;
                    }

                    // Continue with the rest of the columns
                    for (int k = 11; k < 14; k++)
                    {
                        if (subscriptions.ToProcess[k])
                        {
                            output_matrix[out_cnt, count] = output_matrix[out_cnt, count] + g[f, 0] * DataArray[j, k];
                            count++;
                        }
                    }

                    // Columns at location 14-16 are filtered with g(2)
                    // Flows, derived from the volumes V1, V2 and Vtot
                    for (int k = 14; k < 17; k++)
                    {
                        if (subscriptions.ToProcess[k])
                        {
                            // Flow columns 14 to 16 take their input from volume columns 4 to 6 (k
                            // - 10), weighted with the derivative column of g.
                            output_matrix[out_cnt, count] = output_matrix[out_cnt, count] + g[f, 1] * DataArray[j, k - 10];
                            if (k == 16)
                            {
                                // Overwritten on each tap, so after the last tap it holds the full
                                // total-flow sum, scaled. Example: 0.5 per sample at 1000 Hz gives
                                // 0.5 * 1000 * 60 / 1000 = 30.
                                totalFlow = output_matrix[out_cnt, count] * Settings.SamplingRate * 60.0 / 1000.0;
                            }

                            count++;
                        }
                    }
                }

                // Initialize the time and BFnumber column
                if (subscriptions.ToProcess[(int)ValueLabel.Time])
                {
                    // Time and breath file number are not filtered. They take the centre row's
                    // value.
                    output_matrix[out_cnt, subscriptions.PositionMap[(int)ValueLabel.Time]] = DataArray[i, (int)ValueLabel.Time];
                }

                if (subscriptions.ToProcess[(int)ValueLabel.BreathFileNumber])
                {
                    output_matrix[out_cnt, subscriptions.PositionMap[(int)ValueLabel.BreathFileNumber]] = DataArray[i, (int)ValueLabel.BreathFileNumber];
                }

                // Postprocessing
                count = 0;

                // time
                if (subscriptions.ToProcess[(int)ValueLabel.Time])
                {
                    count++;
                }

                // pawp, pmus, Pvent, V1, V2, Vtot, P1, P2
                for (int k = 1; k < 9; k++)
                {
                    if (subscriptions.ToProcess[k])
                    {
                        count++;
                    }
                }

                // BreathFileNumber
                if (subscriptions.ToProcess[(int)ValueLabel.BreathFileNumber])
                {
                    count++;
                }

                // TidalVolume
                if (subscriptions.ToProcess[(int)ValueLabel.TidalVolume])
                {
                    count++;
                }

                if (subscriptions.ToProcess[11])
                {
                    count++;
                }

                if (subscriptions.ToProcess[12])
                {
                    count++;
                }

                if (subscriptions.ToProcess[13])
                {
                    count++;
                }

                // Flows
                // Indices change every iteration
                if (subscriptions.ToProcess[14])
                {
                    // Converts the per-sample derivative to a per-minute rate divided by 1000, the
                    // same scaling as totalFlow.
                    output_matrix[out_cnt, count] = output_matrix[out_cnt, count] * Settings.SamplingRate * 60.0 / 1000.0;
                    count++;
                }

                if (subscriptions.ToProcess[15])
                {
                    output_matrix[out_cnt, count] = output_matrix[out_cnt, count] * Settings.SamplingRate * 60.0 / 1000.0;
                    count++;
                }

                if (subscriptions.ToProcess[16])
                {
                    output_matrix[out_cnt, count] = output_matrix[out_cnt, count] * Settings.SamplingRate * 60.0 / 1000.0;
                    count++;
                }

                // Compensation is added to the airway pressure column, so only when it is
                // subscribed, a manikin is present and the stand-alone flag in the ini module is not "1".
                if (subscriptions.ToProcess[(int)ValueLabel.AirwayPressure] && Settings.ManikinPresent && ((ConfigHandler)MainHandler.INIHandler).Modules["(_ini_computer)"].Variables["global_stand_alone_flag"].Value != "1")
                {
                    double compensation = GetPressureCompensation(totalFlow);
                    output_matrix[out_cnt, airwayPressureColumn] += compensation;
                }

                out_cnt++;
            }

            // Set the sample_offset
            sample_offset = (byte)(i - DataArray.GetLength(0) + HalfWin);

            OnNewData(new NewContinuousDataEventArgs(output_matrix, (ushort)output_matrix.GetLength(0)));
        }

        /// <summary>
        /// Converts the given data to a matrix without filtering it and publishes it.
        /// </summary>
        /// <param name="Data">The data to publish.</param>
        public static void DoFilterDataV1(List<ProcessedData> Data)
        {
            // This requires conversion to a 2D array.
            double[,] output_matrix = new double[Data.Count, Settings.ProcessedValues];
            // An empty list raises no event. Columns 11 to 13 are never set here and stay 0.
            if (Data.Count == 0)
            {
                return;
            }

            for (int i = 0; i < Data.Count; i++)
            {
                output_matrix[i, (int)ValueLabel.Time] = Data[i].Time;
                output_matrix[i, (int)ValueLabel.AirwayPressure] = Data[i].AirwayPressure;
                output_matrix[i, (int)ValueLabel.MusclePressure] = Data[i].MusclePressure;
                output_matrix[i, (int)ValueLabel.VentPressure] = Data[i].VentPressure;
                output_matrix[i, (int)ValueLabel.Chamber1Volume] = Data[i].Chamber1Volume;
                output_matrix[i, (int)ValueLabel.Chamber2Volume] = Data[i].Chamber2Volume;
                output_matrix[i, (int)ValueLabel.TotalVolume] = Data[i].TotalVolume;
                output_matrix[i, (int)ValueLabel.Chamber1Pressure] = Data[i].Chamber1Pressure;
                output_matrix[i, (int)ValueLabel.Chamber2Pressure] = Data[i].Chamber2Pressure;
                output_matrix[i, (int)ValueLabel.BreathFileNumber] = Data[i].BreathFileNumber;
                output_matrix[i, (int)ValueLabel.TidalVolume] = Data[i].TidalVolume;
                output_matrix[i, (int)Settings.FilteredEnum.CHAMBER1FLOW] = Data[i].Chamber1Flow;
                output_matrix[i, (int)Settings.FilteredEnum.CHAMBER2FLOW] = Data[i].Chamber2Flow;
                output_matrix[i, (int)Settings.FilteredEnum.TOTALFLOW] = Data[i].TotalFlow;
            }

            // Always true at this point, because an empty list returned earlier.
            if (output_matrix.Length > 0)
            {
                OnNewData(new NewContinuousDataEventArgs(output_matrix, (ushort)output_matrix.GetLength(0)));
            }
        }

        /// <summary>
        /// Tries to retrieve the pressure compensation from the given flow.
        /// </summary>
        /// <param name="flow">The current flow for which to retrieve the compensation.</param>
        /// <returns>The pressure compensation.</returns>
        public static double GetPressureCompensation(double flow)
        {
            // Quadratic in flow. Example for Adult at flow 30: 0.004 * 900 + 0.0397 * 30 = 4.791.
            // Any type other than Adult or Baby gives 0.
            double pressure_compensation = 0.0;
            if (manikinType == "Adult")
            {
                // Use dynamic compensation for Adult manikin
                pressure_compensation = 0.004 * Math.Pow(flow, 2) + 0.0397 * flow;
            }
            else if (manikinType == "Baby")
            {
                // Use dynamic compensation for Baby manikin
                pressure_compensation = 0.0338 * Math.Pow(flow, 2) + 0.1886 * flow;
            }
            else
            {
                // Use no compensation for other manikins
                pressure_compensation = 0.0;
            }

            return pressure_compensation;
        }

        /// <summary>
        /// Concatenates 2 2D arrays.
        /// </summary>
        /// <param name="Array1">The first 2D array.</param>
        /// <param name="Array2">The second 2D array.</param>
        /// <returns>A concatenated 2D array.</returns>
        private static double[,] ConcatenateRows(double[,] Array1, double[,] Array2)
        {
            // The column count comes from Array1 only. Array2 needs at least that many columns,
            // and any extra columns are dropped.
            int totalRows1 = Array1.GetLength(0);
            int totalRows2 = Array2.GetLength(0);
            int totalColumns = Array1.GetLength(1);
            double[,] result = new double[totalRows1 + totalRows2, totalColumns];

            for (int i = 0; i < totalRows1; i++)
            {
                for (int j = 0; j < totalColumns; j++)
                {
                    result[i, j] = Array1[i, j];
                }
            }

            for (int i = totalRows1; i < totalRows1 + totalRows2; i++)
            {
                for (int j = 0; j < totalColumns; j++)
                {
                    result[i, j] = Array2[i - totalRows1, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the last window to memory.
        /// </summary>
        /// <param name="DataArray">The array from which we take the last window.</param>
        private static void WriteLastWindow(double[,] DataArray)
        {
            // Keeps the newest 2 * HalfWin rows. In DoFilterData the input already contains the
            // previous window, so it always has at least that many rows.
            int totalRows = DataArray.GetLength(0);
            int totalColumns = DataArray.GetLength(1);

            // What if the data is shorter than the window?
            if (totalRows - 2 * HalfWin < 0)
            {
                // Shorter input is right-aligned, so the newest row stays last. The leading rows
                // keep their earlier contents.
                ushort count = (ushort)(2 * HalfWin - totalRows);
                for (int i = 0; i < totalRows; i++)
                {
                    for (byte j = 0; j < totalColumns; j++)
                    {
                        last_window[count, j] = DataArray[i, j];
                    }
                    count++;
                }
            }
            else
            {
                ushort count = 0;
                for (int i = totalRows - 2 * HalfWin; i < totalRows; i++)
                {
                    for (byte j = 0; j < totalColumns; j++)
                    {
                        last_window[count, j] = DataArray[i, j];
                    }
                    count++;
                }
            }
        }
    }
}
