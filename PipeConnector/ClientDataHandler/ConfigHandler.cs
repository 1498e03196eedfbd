/*
 * Fetches configuration data from the server and gathers the reply into a dictionary keyed by
 * module name. A verbose request takes the static mutex, replaces _modules, sends its command and
 * blocks on the static event. Replies arrive through GetData, which adds each line's variables to
 * _modules until a "complete" line sets the event, and then the waiting call returns the filled
 * dictionary. Non-verbose requests send their command and return null without waiting. Because the
 * caller blocks, replies have to be delivered on a different thread, or the wait never ends.
 */
using ASLFileHandler;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PipeConnector.ClientDataHandler
{
    public class ConfigHandler : SpecificHandler {

        private static readonly string _header = "Config:";
        /// <summary>
        /// Auto-reset and static, so each "complete" line releases one waiting request across all
        /// instances, and the event closes again by itself.
        /// </summary>
        static private EventWaitHandle waiter = new EventWaitHandle(false, EventResetMode.AutoReset);
        static private Mutex mutex = new Mutex();
        /// <summary>
        /// Holds the file last passed to SetConfigFile, which DiffAgainst() and GetAllCurrentParams
        /// reuse.
        /// </summary>
        private string current_vr3 = null;

        private Dictionary<string, ModuleData> _modules;

        public override string Header {
            get {
                return ConfigHandler._header;
            }
        }

        public ConfigHandler(MainHandler Handler) : base(Handler) { }

        public Dictionary<string, ModuleData> SetConfigFile(string FileName, bool verbose) {
            // Passing the same file name again sends nothing and returns null.
            if (this.current_vr3 != FileName) {
                current_vr3 = FileName;
                if (verbose) {
                    mutex.WaitOne();
                    _modules = new Dictionary<string, ModuleData>();
                    OnSend(new DataEventArgs("verbosereadpart: " + FileName + " (lung_model) (spont_breath)"));
                    waiter.WaitOne();
                    mutex.ReleaseMutex();
                    return _modules;
                } else {
                    OnSend(new DataEventArgs("readpart: " + FileName + " (lung_model) (spont_breath)"));
                }
            }
            return null;
        }

        public Dictionary<string, ModuleData> GetConfigFile(string FileName, bool verbose) {
            if (verbose) {
                mutex.WaitOne();
                _modules = new Dictionary<string, ModuleData>();
                OnSend(new DataEventArgs("verbosereadpart: " + FileName + " (lung_model) (spont_breath)"));
                waiter.WaitOne();
                mutex.ReleaseMutex();
                return _modules;
            } else {
                OnSend(new DataEventArgs("readpart: " + FileName + " (lung_model) (spont_breath)"));
                return null;
            }
        }

        public Dictionary<string, ModuleData> DiffAgainst(string FileName) {
            mutex.WaitOne();
            _modules = new Dictionary<string, ModuleData>();
            OnSend(new DataEventArgs("diffpartagainst: " + FileName + " (lung_model) (spont_breath)"));
            waiter.WaitOne();
            mutex.ReleaseMutex();
            return _modules;
        }

        public Dictionary<string, ModuleData> DiffAgainst() {
            return DiffAgainst(current_vr3);
        }

        public Dictionary<string, ModuleData> GetAllCurrentParams() {
            _modules = new Dictionary<string, ModuleData>();
            _modules = GetConfigFile(current_vr3, true);
            return _modules;
        }

        public override void GetData(string Data) {
            string[] splittedEntry = Data.Split('\t');

            if (splittedEntry[0] == "complete") {// Message for completion of command
                waiter.Set();
            } else {
                string moduleName = splittedEntry[0];

                if (!_modules.ContainsKey(moduleName)) {
                    _modules.Add(moduleName, new ModuleData());
                }

                // Fields after the module name are read in pairs. For example "Lung\tR\t5\tC\t20"
                // has five fields, so i=1 adds R=5, i=3 adds C=20, and i=5 fails i<4. A last field
                // with no partner is skipped.
                for (byte i = 1; i < splittedEntry.Length - 1; i += 2) {
                    string var_name = splittedEntry[i];
                    string var_value = splittedEntry[i + 1];
                    _modules[moduleName].Variables.Add(var_name, new VariableData("", "", var_value));
                }
            }
        }
    }
}
