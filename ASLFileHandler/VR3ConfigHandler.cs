using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace ASLFileHandler
{
    /// <summary>
    /// Class handling the management and storage of a vr3 file
    /// </summary>
    public class VR3ConfigHandler : ConfigHandler
    {
        #region Properties

        /// <summary>
        /// Bool to determine the handler state
        /// </summary>
        private bool reading = false;

        /// <summary>
        /// Event raised when reader starts to read the config file
        /// </summary>
        public event EventHandler BeginRead;

        /// <summary>
        /// OnSend of <see cref="BeginRead"/>, raiser
        /// </summary>
        /// <param name="e">event arg</param>
        private void OnBeginRead(System.EventArgs e)
        {
            reading = true;
            // reading is set before the handlers run, so they see the read in progress. With no
            // subscribers nothing is raised.
            if (BeginRead != null) BeginRead(this, e);
        }

        /// <summary>
        /// Event raised when reader stops reading the config file
        /// </summary>
        public event EventHandler EndRead;

        /// <summary>
        /// OnSend of <see cref="EndRead"/>, raiser
        /// </summary>
        /// <param name="e">event arg</param>
        private void OnEndRead(System.EventArgs e)
        {
            reading = false;
            if (EndRead != null) EndRead(this, e);
        }

        #endregion

        #region Handler functions

        /// <summary>
        /// Fill the <see cref="Modules"/> dictionary by parsing a vr3 file
        /// </summary>
        /// <param name="Directory">The full directory to it</param>
        public override void MakeFromFile(string Directory)
        {
            Console.WriteLine("VR3ConfigHandler: Update the whole configuration from the file {0}", Directory);
            // A full read takes exactly these modules from the file; rows of any other module are
            // ignored.
            MakePartFromFile(Directory, new List<string> { "(lung_model)", "(parasitic_constants)", "(spont_breath)", "(simulation)", "(data_storage)", "(labview_constants)" });
        }

        //we need to add some variable as the spont_breathe module is not written in the same way than the remote control wants
        public void MakePartFromFile(string Directory, List<string> ModuleNames)
        {
            string modules = "";
            foreach(var module in ModuleNames)
            {
                // The listing keeps a trailing ", ". It is only used in the console message.
                modules += module + ", ";
            }
            Console.WriteLine("VR3ConfigHandler: Update the modules {0} from the file {1}", modules,  Directory);

            //raise the event so we are sure the handled know we started to read the file so they can unsubscribe from their observables to avoid sending useless configuration
            OnBeginRead(EventArgs.Empty);

            //if modules has never been init create the dictionary else do not recreate it or we will clean the already existing dictionary
            if (Modules == null)
            {
                // Modules is kept, so modules outside ModuleNames keep their values. Existing
                // VariableData objects, with their subscriptions, are updated in place rather than
                // replaced.
                Modules = new Dictionary<string, ModuleData>();
            }

            //set the registry dependant variables to default
            if (ModuleNames.Contains("(spont_breath)"))
            {
                // These defaults are set before reading, so values in the file override them. A
                // variable the file lacks is reset to its default on every read. For an existing
                // variable, the Value setter reached through SetVariable raises SendEvent.
                SetVariable("(float)", "(cmH2O)", "0", "(spont_breath)", "spont_exp_pressure");
                SetVariable("(float)", "(percent)", "0", "(spont_breath)", "insp_hold");
                SetVariable("(float)", "(percent)", "10", "(spont_breath)", "insp_release");
                SetVariable("(float)", "(percent)", "0", "(spont_breath)", "exp_hold");
                SetVariable("(float)", "(percent)", "0", "(spont_breath)", "exp_release");
            }
            //open the stream reader to the vr3 file, closed when the method ends or throws
            using StreamReader reader = new StreamReader(Directory);

            //define variable for arrays like module/variable type/variable name/variable value/unit
            string line;
            string[] ParsedResult = null;


            //for all line of the file
            while (!reader.EndOfStream)
            {
                //read
                line = reader.ReadLine();
                //parse to get a line as module/variable type/variable name/variable value/unit
                ParsedResult = RowParser(line);
                //if the parsing result is empty or it's just a comment skip the variable
                if (ParsedResult == null) continue;

                //localize it for visibility
                string module = ParsedResult[0];

                //if we found one of those module
                if (ModuleNames.Contains(module))
                {
                    //if it's a labview only variable stop everything as the following variables are not needed
                    if (ParsedResult[1] == "labview_only_variables")
                    {
                        // Ends the whole read, not just this module, so the remaining rows of
                        // every module are skipped. RowParser's one-field {"labview_only"} result
                        // is dropped by the ModuleNames check above unless that string is itself
                        // listed.
                        break;
                    } 

                    #region making internal remote control arrays
                    //localize it for visibility
                    string type = ParsedResult[2];
                    //localize it for visibility
                    string variableName = ParsedResult[3];

                    //just to avoid out of bond
                    string variableValue, variableUnit;
                    // RowParser gives 4 fields when no value follows '=' and 5 when no unit
                    // follows the value. Missing fields become empty strings.
                    if (ParsedResult.Length < 5)
                    {
                        variableValue = "";
                        variableUnit = "";
                    }
                    else
                    {
                        variableValue = ParsedResult[4];
                        if (ParsedResult.Length < 6)
                        {
                            variableUnit = "";
                        }
                        else
                        {
                            variableUnit = ParsedResult[5];
                        }
                    }

                    #endregion
                    
                    //if the module is also (spont_breathe) adapt them to remote control as they are not written in the same way and their value are not the same
                    if (module == "(spont_breath)")
                    {
                        // Renames and retypes these variables to the names the remote control
                        // uses. The new name is the key passed to SetVariable.
                        switch (variableName)
                        {
                            case "spont_breath_input_file_name":
                                variableValue = "current.in";
                                break;
                            case "read_spont_breath_file_flag":
                                variableValue = "1";
                                break;
                            case "spontaneous_breathing_rate":
                                variableName = "breathing_rate";
                                type = "(float)";
                                variableValue = ((byte)Convert.ToDouble(variableValue, CultureInfo.InvariantCulture)).ToString();
                                break;
                            case "spont_breath_esophageal_pressure":
                                variableName = "spont_insp_pressure";
                                type = "(float)";
                                variableValue = ((byte)Convert.ToDouble(variableValue, CultureInfo.InvariantCulture)).ToString();
                                break;
                            case "spont_pause_percent":
                                type = "(float)";
                                variableValue = ((byte)Convert.ToDouble(variableValue, CultureInfo.InvariantCulture)).ToString();
                                break;
                            case "spont_inspire_percent":
                                type = "(float)";
                                variableName = "insp_rise";
                                variableValue = ((byte)Convert.ToDouble(variableValue, CultureInfo.InvariantCulture)).ToString();
                                break;
                            case "spont_expire_percent":
                                type = "(float)";
                                variableName = "exp_rise";
                                variableValue = ((byte)Convert.ToDouble(variableValue, CultureInfo.InvariantCulture)).ToString();
                                break;
                        }
                    }

                    #region adding information to the dictionary
                    //add the module if needed and set up all the information about the variable
                    SetVariable(type, variableUnit, variableValue, module, variableName);
                    #endregion
                }
            }
            //notify all the handlers that the reading is done so come and get all the information
            OnEndRead(EventArgs.Empty);
        }

        /// <summary>
        /// For an existing variable only Value changes, raising its SendEvent; its type and unit
        /// stay as first set even if the file now differs. A new variable is added with no
        /// subscribers.
        /// </summary>
        private void SetVariable(string type, string unit, string value, string module, string name)
        {
            if (!Modules.ContainsKey(module)) Modules.Add(module, new ModuleData());

            if (Modules[module].Variables.ContainsKey(name))
            {
                Modules[module].Variables[name].Value = value;
            }
            else
            {
                Modules[module].AddVariable(name, new VariableData(type, unit, value, module, name));
            }
        }

        /// <summary>
        /// Fill the <see cref="Modules"/> dictionary by parsing a vr3 file of the vars\scenarios\ directory
        /// </summary>
        /// <param name="File">The file name</param>
        /// <param name="DefaultDirectory">Not used</param>
        public void MakeFromFile(string File, bool DefaultDirectory)
        {
            //the file is taken from the scenarios directory
            MakeFromFile("vars/scenarios/" + File);
        }

        /// <summary>
        /// DefaultDirectory is not read; the bool only selects this overload, which prefixes the
        /// scenarios folder. Paths are relative to the working directory.
        /// </summary>
        public void MakePartFromFile(string File, List<string> ModuleNames, bool DefaultDirectory)
        {
            //the file is taken from the scenarios directory
            MakePartFromFile("vars/scenarios/" + File, ModuleNames);
        }

        public void MakePartFromFile(List<string> ModuleNames)
        {
            //use the default vr3 file
            MakePartFromFile("vars/ASl5000.vr3", ModuleNames);
        }

        /// <summary>
        /// Fill the <see cref="Modules"/> dictionary by parsing the default vr3 file
        /// </summary>
        public override void MakeFromFile()
        {
            //use the default vr3 file
            MakeFromFile("vars/ASl5000.vr3");
        }

        /// <summary>
        /// Write the dictionary to the default file name and directory
        /// </summary>
        public override void WriteFull()
        {
            //take the mutex
            mutex.WaitOne();

            // The static mutex is held across all modules, so no other holder writes between them;
            // WriteModule itself does not lock. Modules are written in the dictionary's
            // enumeration order.
            bool overwrite = true;
            //for every module write it to the file, only the first one overwrites it
            foreach (var module in Modules)
            {
                WriteModule(module.Key, overwrite);
                // Only the first module truncates the file and writes the header; the rest append.
                overwrite = false;
            }

            //release the mutex for any other use
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Write a module of the handler to the current vr3 file
        /// </summary>
        /// <param name="Module">The name of the module to write</param>
        /// <param name="overwrite">True to overwrite to the file, false to append to the file</param>
        public override void WriteModule(string Module, bool overwrite)
        {
            // Writes vars\CURRENT.VR3 relative to the working directory, not to the file the
            // modules were read from.
            StreamWriter writer = new StreamWriter("vars" + "/" + "CURRENT.VR3", !overwrite);

            //determine if we override the file or not then add the header or not
            if (overwrite)
            {
                // Each field is followed by a tab argument, giving 18 arguments for 18
                // placeholders. The parser therefore always finds blanks between fields whatever
                // the widths.
                writer.WriteLine("{0,-30}{1,-1}{2,-40}{3,-1}{4,-10}{5,-1}{6,-40}{7,-1}{8,-4}{9,-1}{10,-20}{11,-1}{12,-20}{13,-1}{14,-5}{15,-1}{16,-5}{17,-1}",
                    "/*(module) Variable Description:", "\t", "", "\t", "(type)", "\t", "variable_name", "\t", "=", "\t", "value", "\t", "(units)", "\t", "(min value)", "\t", "(max value)  */",
                    "\t");
                writer.WriteLine("");
            }

            //parse every single variable of our new created module, its name, value type etc
            foreach (var variable in Modules[Module].Variables)
            {
                //writing the module first
                writer.WriteLine("{0,-30}{1,-1}{2,-40}{3,-1}{4,-10}{5,-1}{6,-40}{7,-1}{8,-4}{9,-1}{10,-20}{11,-1}{12,-20}{13,-1}{14,-5}{15,-1}{16,-5}{17,-1}",
                    Module, "\t",
                    //then the variable name
                    variable.Key, "\t",
                    //then the type of the variable
                    variable.Value.Type, "\t", variable.Key, "\t",
                    //then the equal
                    "=", "\t",
                    //then value
                    variable.Value.Value, "\t",
                    //then the unit
                    variable.Value.Unit, "\t",
                    //then the acceptable range...
                    "()", "\t", "()", "\t"
                    );
            }

            //add an empty line
            writer.WriteLine("");

            //close the writer
            writer.Close();
        }

        #endregion

        #region diff functions

        /// <summary>
        /// Diff the File's vr3 config file with the <see cref="VR3ConfigHandler.Modules"/>
        /// </summary>
        /// <param name="File">File to diff</param>
        /// <returns>Modules difference</returns>
        public VR3ConfigHandler DiffAgainst(string File)
        {
            //create two handlers
            VR3ConfigHandler handlerConfig = new VR3ConfigHandler();
            // Separate handlers are used, so reading the file into handlerConfig leaves this
            // handler's Modules untouched.
            VR3ConfigHandler diffHandler = new VR3ConfigHandler();

            //make an empty dictionary
            diffHandler.Modules = new Dictionary<string, ModuleData>();

            //make the first handler from the file
            handlerConfig.MakeFromFile("vars/scenarios/" + File);

            //for every module in the file
            foreach (var modulePair in handlerConfig.Modules)
            {
                //if the module in not in the current remote control it is possible a remote controler has modified the original file, so just stop diffing this module
                if (!Modules.ContainsKey(modulePair.Key)) continue;

                //for every variables pair in this module
                foreach (var variablePair in modulePair.Value.Variables)
                {
                    //if for some reasons we cannot get the variable in the config skip it
                    if (!Modules[modulePair.Key].Variables.ContainsKey(variablePair.Key)) continue;
                    //if the file and the currently in-place module are different add it to the diff
                    if (variablePair.Value.Value != Modules[modulePair.Key].Variables[variablePair.Key].Value)
                    {
                        // Reached only when the two value strings differ. The comparison is
                        // ordinal, so "10" and "10.0" count as different.
                        if (!diffHandler.Modules.ContainsKey(modulePair.Key))
                        {
                            diffHandler.Modules.Add(modulePair.Key, new ModuleData());
                        }
                        // Stores this handler's own VariableData object, so the diff carries the
                        // current values, not the file's. Edits made through the diff reach this
                        // handler.
                        diffHandler.Modules[modulePair.Key].Variables.Add(variablePair.Key, Modules[modulePair.Key].Variables[variablePair.Key]);
                    }
                }
            }

            //return the diff file
            return diffHandler;
        }

        /// <summary>
        /// Same as DiffAgainst, but only ModuleNames are read and compared. Each listed module
        /// present here must also be in the file, or the lookup in handlerConfig throws
        /// KeyNotFoundException.
        /// </summary>
        public VR3ConfigHandler DiffPartAgainst(string File, List<string> ModuleNames)
        {
            //create two handlers
            VR3ConfigHandler handlerConfig = new VR3ConfigHandler();
            VR3ConfigHandler diffHandler = new VR3ConfigHandler();

            //make an empty dictionary
            diffHandler.Modules = new Dictionary<string, ModuleData>();

            //make the first handler from the file
            handlerConfig.MakePartFromFile("vars/scenarios/" + File, ModuleNames);

            //for every module in the file
            foreach (var ModuleName in ModuleNames)
            {
                //if the module in not in the current remote control it is possible a remote controler has modified the original file, so just stop diffing this module
                if (!Modules.ContainsKey(ModuleName)) continue;

                //for every variables pair in this module
                foreach (var variablePair in handlerConfig.Modules[ModuleName].Variables)
                {
                    //if for some reasons we cannot get the variable in the config skip it
                    if (!Modules[ModuleName].Variables.ContainsKey(variablePair.Key)) continue;
                    //if the file and the currently in-place module are different add it to the diff
                    if (variablePair.Value.Value != Modules[ModuleName].Variables[variablePair.Key].Value)
                    {
                        if (!diffHandler.Modules.ContainsKey(ModuleName))
                        {
                            diffHandler.Modules.Add(ModuleName, new ModuleData());
                        }
                        // As in DiffAgainst, the entry is this handler's object with the current
                        // value.
                        diffHandler.Modules[ModuleName].Variables.Add(variablePair.Key, Modules[ModuleName].Variables[variablePair.Key]);
                    }
                }
            }

            //return the diff file
            return diffHandler;
        }

        #endregion
    }
}
