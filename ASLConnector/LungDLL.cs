/*
 * Exposes functions of the native Lungdll.dll through P/Invoke, all bound with the Cdecl calling
 * convention. They are grouped into nested static classes for chest decompression, CO2 PWM output
 * and ventilator settings, plus top-level task, data and debug calls. Beyond the fixed-argument
 * decompression wrappers, WaitForTask alone adds logic. It holds a private mutex and calls Task
 * repeatedly until it gets a nonzero result or the time runs out. Timeout and the 65535 result
 * both become a console message and a return value of 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ASLConnector
{
    public static class LungDLL
    {
        /****************** DLL interface functions ******************/
        private static Mutex mutex = new Mutex();
        
        /// <summary>
        /// Both exports take a task id; the public parameterless overloads always pass 0, and the
        /// private externs are reachable only through them.
        /// </summary>
        public static class PneumoThorax
        {
            /// <summary>
            /// The managed names say Inflate while the exported entry points say Decompress; the
            /// attribute's EntryPoint, not the method name, decides which native function is bound.
            /// </summary>
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLDecompressRight", CallingConvention = CallingConvention.Cdecl)]
            private static extern short InflateRight(short Task_Id);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLDecompressLeft", CallingConvention = CallingConvention.Cdecl)]
            private static extern short InflateLeft(short Task_Id);

            public static short InflateRight() { return (InflateRight ( (short)0)); }
            public static short InflateLeft() { return (InflateLeft((short)0)); }

        }

        public static class CO2_PWM
        {
            [DllImport("Lungdll.dll", EntryPoint = "LungDLL_CO2_PressureOkay", CallingConvention = CallingConvention.Cdecl)]
            public static extern int PressureOkay();

            [DllImport("Lungdll.dll", EntryPoint = "LungDLL_CO2_PWM_Pattern16", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Pattern16(ushort pattern);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLL_CO2_PWM_Index", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Index(ushort index);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLL_CO2_PWM_DutyCycle", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DutyCycle(double duty_cycle);

        }

        public const byte NumASLSignals = 14;
        [DllImport("Lungdll.dll", EntryPoint = "LungDLLTask", CallingConvention = CallingConvention.Cdecl)]
        public static extern ushort Task(short Task_Id);
        /// <summary>
        /// The array argument is a raw native-sized pointer, so the caller must supply a float
        /// buffer that the native code can write into and must free it afterwards; nothing is
        /// marshalled back automatically.
        /// </summary>
        [DllImport("Lungdll.dll", EntryPoint = "LungDLLGetData", CallingConvention = CallingConvention.Cdecl)]
        public static extern short GetData(short structure_number, nint array);
        /* short structure_number; // specific portion of the structure to get data from
               float array[] // local float array to populate */
        [DllImport("Lungdll.dll", EntryPoint = "LungDLLSetIdent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIdent(string buffer, ushort buflen);
        [DllImport("Lungdll.dll", EntryPoint = "LungDLLBreak", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Break();
        [DllImport("Lungdll.dll", EntryPoint = "LungDLLStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Status();
        [DllImport("Lungdll.dll", EntryPoint = "LungDLL_Debug", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Debug(uint option);

        /// <summary>
        /// Function used to wait for task completion wraps try-catch for other methods
        /// </summary>
        public static ushort WaitForTask(short Task_Id, ushort ms_to_wait) {
            try
            {
                // Delegates with a fixed 10000 ms timeout; a return of 0 from either overload
                // means timeout, fatal error or an exception, never a task result.
                return WaitForTask(Task_Id, ms_to_wait, 10000);
            }
            catch(Exception e) {
                Console.WriteLine("Exception found: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Wrapper used to facilitate no caller effort required to lock and unlock(Mutex)
        /// for the LungDLL. timout is in milliseconds
        /// </summary>
        public static ushort WaitForTask(short Task_Id, ushort ms_to_wait, ushort ms_to_timeout)
        {
            // WaitOne sits inside the try, so the finally releases the mutex on every path out,
            // including the throws for timeout and error below.
            try
            {
                // mutex locking for the entire task
                mutex.WaitOne();

                // begin timer
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                // The stopwatch starts after the mutex is acquired, so time spent waiting for
                // another caller does not count toward ms_to_timeout.
                stopwatch.Start();

                // initialize results
                ushort results = 0;

                // A do-while makes at least one Task call and one sleep even when ms_to_timeout is
                // 0, and every call, successful or not, is followed by ms_to_wait of sleep; with
                // ms_to_wait 50 and a 10000 ms timeout, about 200 attempts fit, fewer if Task
                // itself takes time.
                do
                {
                    // initialize task
                    results = Task(Task_Id);

                    // put thread to sleep and wait
                    Thread.Sleep(ms_to_wait);

                    // until we don't get success (0)
                } while (results == 0
                         && stopwatch.ElapsedMilliseconds < ms_to_timeout);
                // break on timeout
                if (results == 0)
                {
                    // Casting the id to TaskEnum gives the member name when one is defined, or
                    // just the number otherwise, so an unknown id still yields a readable message.
                    throw new ArgumentException("LungDLL Task " + ((TaskEnum)Task_Id).ToString() + " timed out");
                }

                // break on error
                if (results == 65535)
                {
                    // 65535 is the largest ushort; it is tested only after the loop, since any
                    // nonzero result already ends the loop.
                    throw new ArgumentException("LungDLL Task " + ((TaskEnum)Task_Id).ToString() 
                        + " ended with fatal error!");
                }

                // return
                return results;
            }
            catch (Exception e)
            {
                // Timeout and fatal error are thrown only to land here, so callers see them as a
                // console line and a return of 0.
                Console.WriteLine("Exception found: " + e.Message);
                return 0;
            }
            finally
            {
                // free mutex, also when the native call throws
                mutex.ReleaseMutex();
            }
        }

        // must match the other TaskEnums in other dlls and classes
        public enum TaskEnum : ushort
        {            INITIALIZE_LUNG_SIMULATOR,
            /// <summary>
            /// Values are implicit and count up from zero in declaration order,
            /// INITIALIZE_LUNG_SIMULATOR being 0 and this one 1, so inserting or reordering members
            /// shifts every later number passed as Task_Id.
            /// </summary>
            WAIT_FOR_COMPUTERS_TO_SYNCH_UP,
            WAIT_TO_SEND_NEW_LUNG_EXE,
            WAIT_FOR_DEFAULT_FILES_TO_BE_TRANSMITTED,
            INITIALIZE_MAIN_LOOP_TASK,
            WAIT_FOR_PISTON_TO_MOVE_TO_FRC_POSITION,
            WAIT_FOR_PERMISSION_TO_START_SIMULATION,
            ARE_WE_STILL_AT_FRC,
            WAIT_FOR_BREATH_PROFILES_TO_BE_CALCULATED,
            INITIALIZE_SIMULATION_LOOP,
            RUN_SIMULATION,
            NEW_VAR_FILE_IS_AVAILABLE,
            TERMINATE_SIMULATION,
            FLUSH_BREATH_SEGMENT_BUFFERS,
            DLL_DEBUG,
            EXIT_ROUTINE
        };

        /// <summary>
        /// These setters go straight to the native library without taking the mutex that
        /// WaitForTask holds.
        /// </summary>
        public static class Vent
        {
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentMode", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Mode(ushort mode, ushort trigger);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentPhases", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Phases(double total, double insp, double hold);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentFlow", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Flow(double flow);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentPressure", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Pressure(double pressure);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentPEEP", CallingConvention = CallingConvention.Cdecl)]
            public static extern void PEEP(double peep);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentTrigger", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Trigger(short trigger_type, double threshold);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentResistance", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Resistance(double Rin0, double Rin1, double Rex0, double Rex1);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentCompliance", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Compliance(double C);
            [DllImport("Lungdll.dll", EntryPoint = "LungDLLVentPID", CallingConvention = CallingConvention.Cdecl)]
            public static extern void PID(double Kp, double Ki, double Kd);

        }
    }
}
