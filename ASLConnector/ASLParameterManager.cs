using ASLFileHandler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace ASLConnector
{
    /// <summary>
    /// Static singleton class
    /// </summary>
    public static class ASLParameterManager
    {
        /// <summary>
        /// Static config hanlder
        /// All changes require a VR3 update that occurs immediately after changes to the handler if
        ///  there are no more changes awaiting to set (default). See parameter moreToSet below. 
        /// To Block and Upload VR3 use UpdateVR3() after your setters
        /// To Block VR3 Upload for multiple setter calls use BeginSet() before the setters and 
        ///  EndSet() after your setters
        /// </summary>
        public static VR3ConfigHandler VR3Handler = new VR3ConfigHandler();

        /// <summary>
        /// Raised before an upload starts, and also by BeginSet() and EndSet().
        /// </summary>
        public static event EventHandler VR3Begin;
        /// <summary>
        /// Raised only after UploadVR3() has written the file and passed the mutex section.
        /// </summary>
        public static event EventHandler VR3End;

        /// <summary>
        /// Throttles uploads to one per interval. The 2500 ms here is replaced by a
        /// breathing-rate-based interval before each upload.
        /// </summary>
        private static System.Timers.Timer lock_timer =
            new System.Timers.Timer(2500);

        /// <summary>
        /// Records that an upload was requested while the timer was running, so that the expiry
        /// handler uploads once on behalf of all those requests.
        /// </summary>
        private static bool lock_subscription = false;

        // Nxm matrix where N is compliance and M is resistance
        // Both are increasing from left to right and up to down
        private static readonly double[,] inertanceLookupTable = {{90, 10,	6,	2.9,	0.8,	0.1}, 
                                                                    {20, 3.4,	 7,	0.5, 0.05,	0.015},
                                                                    {4.9, 1.5,	0.4, 0.09,	0.024, 0.004},
                                                                    {2.74,	 0.8,	0.2,	0.08, 0.018, 0.002},
                                                                    {1.11, 0.2,	0.1,	0.08, 0.005, 0.0008},
                                                                    {0.65,	 0.1,	0.035, 0.014, 0.006, 0.0004}};
        /// <summary>
        /// Byte values, so every resistance breakpoint must stay within 0 to 255. The lookup
        /// assumes these values rise from left to right.
        /// </summary>
        private static readonly byte[] inertanceLookupTableResistances = { 3, 5, 10, 25, 50, 100 }; //Must match order of columns in inertanceLookupTable
        /// <summary>
        /// Compliance breakpoints, which also must rise. The input compared against them is the
        /// summed left plus right term built in AdjustInductance().
        /// </summary>
        private static readonly byte[] inertanceLookupTableCompliances = { 1, 3, 10, 20, 50, 100 }; //Must match order of rows in inertanceLookupTable

        /// <summary>
        /// While true, Set() only changes values in memory and leaves the upload to EndSet().
        /// </summary>
        private static bool moreToSet = false;

        /// <summary>
        /// Holds at most one entry per variable, because Set() removes any earlier entry for the
        /// same variable before adding a new one.
        /// </summary>
        private static List<StepsPerChangeData> stepsPerChangeList = new List<StepsPerChangeData>();

        /// <summary>
        /// Loads the configuration file once, on first use of the class, so every getter and setter
        /// works on the file's contents.
        /// </summary>
        static ASLParameterManager()
        {
            // Loads the file before the timer handler is attached, so a timer expiry never sees an
            // empty module dictionary.
            VR3Handler.MakeFromFile();
            lock_timer.Elapsed += UploadVR3AfterLock;

        }

        /// <summary>
        /// Holds back VR3 uploads until EndSet() is called
        /// </summary>
        public static void BeginSet()
        {
            VR3Begin?.Invoke(null, EventArgs.Empty);
            moreToSet = true;
        } // BeginSet()

        /// <summary>
        /// Generic setter method
        /// </summary>
        public static void Set(string Module, string Variable, double Value, bool StepsPerChange = false)
        {
            // Invariant culture keeps "." as the decimal separator, whatever the machine's locale.
            // The file and the getters parse with the same culture.
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Module, Variable, value, StepsPerChange);
        } // Set()
        public static void Set(VariableData Variable, double Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Variable, value, StepsPerChange);
        } // Set()
        public static void Set(string Module, string Variable, int Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Module, Variable, value, StepsPerChange);
        } // Set()
        public static void Set(VariableData Variable, int Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Variable, value, StepsPerChange);
        } // Set()
        public static void Set(string Module, string Variable, byte Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Module, Variable, value, StepsPerChange);
        } // Set()
        public static void Set(VariableData Variable, byte Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Variable, value, StepsPerChange);
        } // Set()
        public static void Set(string Module, string Variable, bool Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Module, Variable, value, StepsPerChange);
        } // Set()
        public static void Set(VariableData Variable, bool Value, bool StepsPerChange = false)
        {
            string value = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Set(Variable, value, StepsPerChange);
        } // Set()
        public static void Set(string Module, string Variable, string Value, bool StepsPerChange = false)
        {
            try
            {
                // An unknown module or variable throws KeyNotFoundException. It is caught and
                // logged, and nothing is changed or uploaded.
                Set(VR3Handler.Modules[Module].Variables[Variable], Value, StepsPerChange);
            }
            catch (Exception e)
            {
                StringWriter warningBuilder = new StringWriter();
                warningBuilder.WriteLine("ERROR: Either the Module {0} or the Variable "
                    + "{1} is not part of the VR3Handler Dictionary. Could not set value. StackTrace: {2}", Module, Variable, e.StackTrace);
                MainHandler.ASLLogger.Log("ParameterManager", warningBuilder.ToString());
            }
        } // Set()
        public static void Set(VariableData Variable, string Value, bool StepsPerChange = false)
        {
            // Only float variables in (lung_model) or (spont_breath) are stepped. Any other
            // variable falls through and is set at once, even when StepsPerChange is true.
            if(StepsPerChange) {
                //Currently only support (steps per change) on the lung compliances and resistances
                if (Variable.Module == "(lung_model)" || Variable.Module == "(spont_breath)")
                {
                    if (Variable.Type == "(float)")
                    {
                        //First remove the step that was required by the previous change, as this is old information
                        // The list is shared with the timer thread, so each change to it is locked.
                        lock (stepsPerChangeList)
                        {
                            StepsPerChangeData old = stepsPerChangeList.Find(var => var.Variable == Variable);
                            // A new target replaces a ramp still in progress. The new ramp starts from
                            // the variable's current, partly stepped value.
                            if(old != null) {
                                stepsPerChangeList.Remove(old);
                            }
                        }
                        //Decide no often we want to change the parameter
                        byte stepsPerChange = GetByte("(lung_model)", "steps_per_change");
                        //If only one step just set it
                        if(stepsPerChange == 1) {
                            // With one step the target is written directly and no list entry is
                            // kept.
                            Variable.Value = Value;
                        }
                        else {
                            //Else start the process of changing the value
                            var stepsPerChangeData = new StepsPerChangeData(Variable, Convert.ToDouble(Value, System.Globalization.CultureInfo.InvariantCulture), stepsPerChange);
                            // Applies the first step at once, so the upload just below already
                            // carries part of the change. The remaining steps are applied on later
                            // timer expiries.
                            stepsPerChangeData.SetNextStep();
                            lock (stepsPerChangeList)
                            {
                                stepsPerChangeList.Add(stepsPerChangeData);
                            }
                        }
                        // The upload starts the lock timer. The ramp only advances in
                        // UploadVR3AfterLock, so without an upload here the ramp would not
                        // progress.
                        if (!moreToSet)
                        {
                            UpdateVR3();
                        } // if not moreToSet
                        return;
                    }
                }
            }

            // Values are stored as strings. Callers are responsible for the format, because
            // nothing here checks that the text parses as the variable's type.
            Variable.Value = Value;
            if (!moreToSet)
            {
                UpdateVR3();
            } // if not moreToSet
        } // Set()

        /// <summary>
        /// Releases the VR3 uploads held back by BeginSet() and uploads
        /// </summary>
        public static void EndSet()
        {
            // The flag is cleared before the upload, because UpdateVR3() has no check of its own
            // on it.
            moreToSet = false;
            UpdateVR3();
            VR3Begin?.Invoke(null, EventArgs.Empty);
        } // EndSet()

        /// <summary>
        /// Generic to Obtain a Variable
        /// </summary>
        public static VariableData GetVariable(string Module, string Variable)
        {
            // Returns null for an unknown module or variable, so callers must check for null
            // before using the result.
            VariableData output;
            try
            {
                output = VR3Handler.Modules[Module].Variables[Variable];
            }
            catch (Exception e)
            {
                StringWriter warningBuilder = new StringWriter();
                warningBuilder.WriteLine("ERROR: Either the Module {0} or the Variable "
                    + "{1} is not part of the VR3Handler Dictionary. StackTrace: {2}", Module, Variable, e.StackTrace);
                MainHandler.ASLLogger.Log("ParameterManager", warningBuilder.ToString());
                return null;
            }
            return output;
        } // GetVariable()

        /// <summary>
        /// Generic to Obtain a Module
        /// </summary>
        public static ModuleData GetModule(string Module)
        {
            // Returns null for an unknown module, and the lookup failure is logged.
            ModuleData output;
            try
            {
                output = VR3Handler.Modules[Module];
            }
            catch (Exception e)
            {
                StringWriter warningBuilder = new StringWriter();
                warningBuilder.WriteLine("ERROR: The Module {0} is not part of the VR3Handler Dictionary. StackTrace: {1}", Module, e.StackTrace);
                MainHandler.ASLLogger.Log("ParameterManager", warningBuilder.ToString());
                return null;
            }
            return output;
        } // GetModule()

        /// <summary>
        /// Generic Getter for various DataType
        /// </summary>
        public static double GetDouble(string Module, string Variable)
        {
            // An unknown key makes GetString return "", and converting "" throws FormatException.
            // The same applies to GetInt, GetByte and GetBool with the module and variable
            // overload.
            return Convert.ToDouble(GetString(Module, Variable), System.Globalization.CultureInfo.InvariantCulture);
        } // GetDouble()
        public static double GetDouble(VariableData Variable)
        {
            return Convert.ToDouble(Variable.Value, System.Globalization.CultureInfo.InvariantCulture);
        } // GetDouble()
        public static int GetInt(string Module, string Variable)
        {
            return Convert.ToInt32(GetString(Module, Variable), System.Globalization.CultureInfo.InvariantCulture);
        } // GetInt()
        public static int GetInt(VariableData Variable)
        {
            return Convert.ToInt32(Variable.Value, System.Globalization.CultureInfo.InvariantCulture);
        } // GetInt()
        public static byte GetByte(string Module, string Variable)
        {
            // Throws OverflowException for values outside 0 to 255, or for values with a
            // fractional part such as "2.5".
            return Convert.ToByte(GetString(Module, Variable), System.Globalization.CultureInfo.InvariantCulture);
        } // GetByte()
        public static byte GetByte(VariableData Variable)
        {
            return Convert.ToByte(Variable.Value, System.Globalization.CultureInfo.InvariantCulture);
        } // GetByte()
        public static bool GetBool(string Module, string Variable)
        {
            // Convert.ToBoolean accepts only "True" or "False", in any letter case. Writing a bool
            // through Set() produces exactly those strings.
            return Convert.ToBoolean(GetString(Module, Variable), System.Globalization.CultureInfo.InvariantCulture);
        } // GetBool()
        public static bool GetBool(VariableData Variable)
        {
            return Convert.ToBoolean(Variable.Value, System.Globalization.CultureInfo.InvariantCulture);
        } // GetBool()
        public static string GetString(string Module, string Variable)
        {
            try
            {
                return VR3Handler.Modules[Module].Variables[Variable].Value;
            }
            catch (Exception e)
            {
                StringWriter warningBuilder = new StringWriter();
                warningBuilder.WriteLine("ERROR: Either the Module {0} or the variable "
                    + "{1} is not part of the VR3Handler Dictionary. StackTrace: {2}", Module, Variable, e.StackTrace);
                MainHandler.ASLLogger.Log("ParameterManager", warningBuilder.ToString());
                // The empty string marks a lookup failure. It is not a real value.
                return "";
            }
        } // GetString()
        public static string GetString(VariableData Variable)
        {
            return Variable.Value;
        } // GetString()

        /// <summary>
        /// handles if the vr3 file should be uploaded and then if it should be
        /// some updates can occur more quickly then others such as breath_rate
        /// rate changes occur quickly so slowing down the vr3 file changes prevents
        /// any sort of timer overflow
        /// </summary>
        public static void UpdateVR3()
        {
            // Only the first call inside a timer window uploads immediately. Later calls in the
            // same window are merged into one upload when the timer expires.
            if (!lock_timer.Enabled)
            {
                // start the timer then upload
                lock_timer.Start();

                // determine the rate the VR3 may be updated
                // vr3 time in milliseconds
                double VR3_TIME = 60000 / Convert.ToDouble(
                       VR3Handler.Modules["(spont_breath)"].Variables["breathing_rate"].Value, System.Globalization.CultureInfo.InvariantCulture
                       ) - 100; //100 ensures that the timer has stopped

                // A rate of 100/min or more gives 500 ms or less. A rate of 0 gives infinity, and
                // a rate below about 1/min gives more than 60000. All of these fall back to 2500
                // ms. A non-numeric breathing_rate throws before this check.
                if (VR3_TIME <= 500 || VR3_TIME > 60000)
                {
                    VR3_TIME = 2500;
                } // if

                // set timer interval
                lock_timer.Interval = VR3_TIME;

                // upload VR3
                UploadVR3();
            }
            else
            {
                // The upload is deferred, not dropped. UploadVR3AfterLock performs it when the
                // timer expires.
                lock_subscription = true;
            }
        } // UpdateVR3()

        /// <summary>
        /// Runs on the System.Timers thread pool, not the caller's thread, each time the lock
        /// interval expires.
        /// </summary>
        private static void UploadVR3AfterLock(object? sender, EventArgs e)
        {
            //First find out if any paramaters wants to change step by step
            if(stepsPerChangeList.Count == 0) {
                // With no ramp pending, the timer is stopped, so the next UpdateVR3() call
                // uploads immediately again.
                lock_timer.Enabled = false;
                if (lock_subscription)
                {
                    UploadVR3();
                }
                lock_subscription = false;
                return;
            }

            //Else start a bunch of timer manually to set the next step and then update
            BeginSet();
            lock (stepsPerChangeList)
            {
                for (int i = 0; i < stepsPerChangeList.Count; i++)
                {
                    // False means the ramp has reached its target, or the entry had nothing left to
                    // do.
                    if (!stepsPerChangeList[i].SetNextStep())
                    {
                        //Steps is done, remove from list; the next entry moves to i
                        stepsPerChangeList.Remove(stepsPerChangeList[i--]);
                    }
                }
            }
            // EndSet() calls UpdateVR3(), but the timer is still enabled at this point. That call
            // therefore only sets lock_subscription, and the actual upload is the call below.
            EndSet();

            #region ========================================= Redo lock_timer ==========================================
            // determine the rate the VR3 may be updated
            // vr3 time in milliseconds
            double VR3_TIME = 60000 / Convert.ToDouble(
                   VR3Handler.Modules["(spont_breath)"].Variables["breathing_rate"].Value, System.Globalization.CultureInfo.InvariantCulture
                   ) - 100; //100 ensures that the timer has stopped

            // Same bounds as in UpdateVR3(). The timer stays enabled, so it keeps firing every
            // interval until no ramp is pending.
            if (VR3_TIME <= 500 || VR3_TIME > 60000)
            {
                VR3_TIME = 2500;
            } // if

            // set timer interval
            lock_timer.Interval = VR3_TIME;

            // upload VR3
            UploadVR3();

            #endregion
        }

        /// <summary>
        /// Method that updates the locking file for the lung
        /// only during indices 2 and 5 is the file available for edit
        /// all other times can cause breaks, crashes, access errors
        /// </summary>
        private static void UploadVR3()
        {
            // The file is written only in CONNECTED or SIMULATING. In INITIALIZESIMULATION the method
            // waits for the state to change. In any other state the upload is skipped without notice.
            if (ASLConnector.State != (byte)ASLConnector.StateEnum.CONNECTED &&
                    ASLConnector.State != (byte)ASLConnector.StateEnum.SIMULATING)
            {
                if (ASLConnector.State == (byte)ASLConnector.StateEnum.INITIALIZESIMULATION)
                {
                    // wait for sim to stop
                    while (ASLConnector.State == (byte)ASLConnector.StateEnum.INITIALIZESIMULATION) ;

                    // After INITIALIZESIMULATION ends, a state other than those two abandons this
                    // upload.
                    if (ASLConnector.State != (byte)ASLConnector.StateEnum.CONNECTED &&
                        ASLConnector.State != (byte)ASLConnector.StateEnum.SIMULATING)
                    {
                        return;
                    }
                }
                else
                    return;

            } // if

            //Call the event stating that a upload is going to begin
            VR3Begin?.Invoke(null, EventArgs.Empty);

            //Calculate changes
            AdjustInductance();

            // make sure that the Lung isn't being uploaded
            // to at the same time
            BreathEffortHandler.mutex.WaitOne();

            try
            {
                // write the VR3 file contents
                VR3Handler.WriteFull();
            }
            finally
            {
                // free the mutex
                BreathEffortHandler.mutex.ReleaseMutex();
            }

            //Call the event stating that a upload was completed
            VR3End?.Invoke(null, EventArgs.Empty);

        } // UploadVR3()

        /// <summary>
        /// Derives use_inductance_flag from r_trachea_in and the two compliances. It uses bilinear
        /// interpolation in inertanceLookupTable, with columns indexed by resistance and rows by
        /// compliance.
        /// </summary>
        public static void AdjustInductance()
        {
            //Do the lookup
            double R = Convert.ToDouble(VR3Handler.Modules["(lung_model)"].Variables["r_trachea_in"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Adds 1000/c for each side. For example, both compliances at 50 give 20 + 20 = 40. A
            // compliance of 0 gives infinity, which maps to the last row.
            double C = 1000 / Convert.ToDouble(VR3Handler.Modules["(lung_model)"].Variables["c_left_s0_a1"].Value, System.Globalization.CultureInfo.InvariantCulture)
                     + 1000 / Convert.ToDouble(VR3Handler.Modules["(lung_model)"].Variables["c_right_s0_a1"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Fractional position between breakpoints. For example, R = 7.5 lies between 5 and 10,
            // which gives 1.5.
            double continuousColumnIndex = GetContinuousIndex(inertanceLookupTableResistances, R);
            double continuousRowIndex = GetContinuousIndex(inertanceLookupTableCompliances, C);

            double results;
            //Check if we are at the last row
            if (continuousRowIndex + 1 >= inertanceLookupTableCompliances.Count()) {
                //Then do a simple interpolation for R
                results = InterpolateValue(GetRow(inertanceLookupTable, (int)continuousRowIndex), continuousColumnIndex);
            } else {
                //Else do a full interpolation for R,C
                double upperInterpolation = InterpolateValue(GetRow(inertanceLookupTable, (int)continuousRowIndex + 1), continuousColumnIndex);
                double lowerInterpolation = InterpolateValue(GetRow(inertanceLookupTable, (int)continuousRowIndex), continuousColumnIndex);
                // The fractional part blends the two rows. For example, a row index of 3.667 gives
                // 1/3 of row 3 plus 2/3 of row 4.
                results = InterpolateValue(new double[]{ lowerInterpolation, upperInterpolation }, continuousRowIndex - (int)continuousRowIndex);
            }

            //Round so the size of the file do not make any differnce
            results = Math.Round(results, 4);
            // The result is written to use_inductance_flag under that name. Rounding to 4 places
            // keeps small input changes from altering the text written to the file.
            VR3Handler.Modules["(lung_model)"].Variables["use_inductance_flag"].Value = results.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        //Linear search, then interpolation between the neighbouring entries
        private static double GetContinuousIndex(byte[] Array, double Value) {
            // Array must rise. Values at or below the first entry give 0, and values that reach
            // the last entry give its index.
            byte index = 0;
            while (Value > Array[index])
            {
                if (index + 1 == Array.Count())
                {
                    return index;
                }
                index++;
            }
            if(index == 0) {
                return index;
            }

            //Then interpolate index and index-1
            byte lowerIndex = (byte)(index - 1);
            // Finds the line through (index-1, Array[index-1]) and (index, Array[index]) and
            // solves it for Value. For compliance 40: m = 50 - 20 = 30, c = 20 - 30*3 = -70, and
            // (40+70)/30 = 3.667.
            double m = Array[index] - Array[lowerIndex];
            double c = Array[lowerIndex] - m * lowerIndex; 
            return (Value - c) / m;
        }

        private static double InterpolateValue(double[] Array, double ContinuousIndex) {
            // Truncates to the breakpoint at or below the continuous index. The next entry is the
            // upper neighbour.
            byte lowerIndex = (byte)ContinuousIndex;
            //If we are at the ends just return the value
            if (lowerIndex + 1 == Array.Count()) {
                return Array[lowerIndex];
            }

            byte upperIndex = (byte)(lowerIndex + 1);
            double m = Array[upperIndex] - Array[lowerIndex];
            double c = Array[lowerIndex] - m * lowerIndex;
            // Linear blend of the two neighbours. For an index of 1.5 this gives the midpoint of
            // Array[1] and Array[2].
            return m * ContinuousIndex + c;
        }

        private static double[] GetRow(double[,] Array, int rowId) {

            // Uses the length of dimension 0 as the row length. This is correct only while the
            // table is square, currently 6x6.
            var row = new double[Array.GetLength(0)];
            for (int i = 0; i < Array.GetLength(0); i++)
            {
                row[i] = Array[rowId, i];
            }
            return row;
        }
    } // ASLParameterManager
} // ASLConnector
