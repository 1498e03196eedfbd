using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace ASLFileHandler
{
    /// <summary>
    /// Logger writing to a log file and to the console
    /// </summary>
    public class Logger
    {
        #region Properties

        private readonly string _loggerName;
        private static string loggerPath;

        private Mutex mutex;

        public string LoggerName { get { return _loggerName; } }

        public Logger(string LoggerName = null,bool CreateGlobalLogger = false)
        {
            //the global logger uses a system-wide mutex, the others a local one
            if (CreateGlobalLogger)
            {
                // Reuses an existing mutex of this name if one is found. Otherwise it creates a
                // named system-wide mutex that the Everyone group (WorldSid) may fully use, so
                // processes under other accounts can share it.
                if (!OperatingSystem.IsWindows())
                {
                    mutex = new Mutex(false, "GlobalASL500Logger");
                }
                else if (!Mutex.TryOpenExisting("GlobalASL500Logger", out mutex))
                {
                    var EveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

                    var MutexSecurity = new MutexSecurity();
                    MutexSecurity.AddAccessRule(EveryoneRule);
                    // Create a system-wide mutex with everybody access rights
                    bool CreatedNew;
                    // false means the mutex is not owned on creation.
                    mutex = MutexAcl.Create(false, "GlobalASL500Logger", out CreatedNew, MutexSecurity);
                }
            }
            else
            {
                mutex = new Mutex();
            }
            
            //if logger name is not set it will be written to console only
            if (LoggerName == null)
            {
                _loggerName = null;
            }
            else
            {
                _loggerName = LoggerName + ".log";
            }

            // loggerPath is static, so the registry is read once for all loggers. Without the key
            // it stays empty and logs go to the working directory. The registry value must end in
            // a separator, since "Logs\\" is appended directly.
            if (loggerPath == null)
            {
                // get the path from registry
                RegistryKey key = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\ASLConnector.exe");
                if (key != null) loggerPath = key.GetValue("Path").ToString() + "Logs\\";
                else loggerPath = "";
            }

            //if global logger do not initialize until someone actually knows where to save the file
            if (!CreateGlobalLogger)
            {
                // A global logger does not touch its file until Initialize is called, so
                // constructing it never truncates the shared log.
                Initialize(LoggerName);
            }
        }

        /// <summary>
        /// Initialize the logger
        /// </summary>
        /// <param name="LoggerName">the logger name</param>
        public void Initialize(string LoggerName)
        {
            mutex.WaitOne();
            // Truncates any existing log of this name and starts it with a timestamp line. A
            // console-only logger skips this.
            if (_loggerName != null)
            {
                //create or reset file
                StreamWriter writer = new StreamWriter(loggerPath + _loggerName, false);
                writer.WriteLine("This log has been generated on " + DateTime.Now + ":");
                writer.Close();
            }
            mutex.ReleaseMutex();
        }

        public void Log(string ClassName, string Message, string PID = null, bool logIt = true)
        {
            mutex.WaitOne();

            //generate the message to write to the log
            string Texte;
            if (PID != null)
            {
                // "hh" is a 12-hour clock, so tt (AM/PM) is needed to tell times apart.
                Texte = DateTime.Now.ToString("hh:mm:ss tt") + "\t" + PID + ";\t" + ClassName + ":\t" + Message;
            }
            else
            {
                Texte = DateTime.Now.ToString("hh:mm:ss tt") + "\t" + ClassName + ":\t" + Message;
            }


            //if the logger does exist write to the file, unless the line is for the console only
            if (_loggerName != null && logIt)
            {
                // The file is opened and closed per message, so other writers can append between
                // messages.
                using (StreamWriter writer = new StreamWriter(loggerPath + _loggerName, true))
                {
                    writer.WriteLine(Texte);
                }
            }

            //write to console
            Console.WriteLine(Texte);

            mutex.ReleaseMutex();

        }

        #endregion

        private static int loggerCount = 0;
    }

    public static class GlobalLogger
    {
        #region Properties

        private static readonly string _loggerName = "AltaLorPluginsGlobal";
        /// <summary>
        /// Created on the first use of GlobalLogger. Its file is not truncated until Initialize is
        /// called.
        /// </summary>
        private static Logger globalLog = new Logger(_loggerName, true);

        public static string LoggerName { get { return _loggerName; } }

        #endregion
        #region Functions

        public static void Initialize()
        {
            globalLog.Initialize(_loggerName);
        }
        public static void Log(string ClassName, string Message)
        {
            // The process id is added so lines from different processes in the shared log can be
            // told apart.
            globalLog.Log(ClassName, Message, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
        }
        #endregion
    }
}
