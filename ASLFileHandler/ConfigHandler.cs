using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

namespace ASLFileHandler
{
    /// <summary>
    /// Abstract class to create a hierarchy between the other classes used to handle the configuration file the remote control sends.
    /// </summary>
    public abstract class ConfigHandler
    {
        #region Properties

        /// <summary>
        /// Dictionary containing name of module and the variables it contains with their values.
        /// </summary>
        public Dictionary<string, ModuleData> Modules = new Dictionary<string, ModuleData>();

        /// <summary>
        /// Structure to make serializable the module and their variables
        /// </summary>
        [Serializable]
        public class SerializableModuleData
        {
            #region Properties

            /// <summary>
            /// List of <see cref="SerializableVariable"/> they are contained in a <see cref="List{T}"/> as a dictionary is not serializable
            /// </summary>
            public List<SerializableVariable> Variables
            {
                get { return _variables; }
                set { _variables = value; }
            }

            /// <summary>
            /// Internal store of the <see cref="Variables"/> property
            /// </summary>
            private List<SerializableVariable> _variables = new List<SerializableVariable>();

            #endregion

            #region Constructors

            /// <summary>
            /// Create a blank SerializableModuleData
            /// </summary>
            public SerializableModuleData() { }

            /// <summary>
            /// Create a SerializableModuleData with the given <see cref="Variables"/>
            /// </summary>
            /// <param name="Variables"></param>
            public SerializableModuleData(List<SerializableVariable> Variables)
            {
                // Keeps the caller's list itself, so later changes to that list show up here.
                _variables = Variables;
            }

            #endregion
        }

        /// <summary>
        /// Structure to make serializable the variables of the module
        /// </summary>
        [Serializable]
        public class SerializableVariableData
        {
            #region Properties

            /// <summary>
            /// Store the type (tid) of the variable
            /// </summary>
            private string _type;

            /// <summary>
            /// Store the value of the variable
            /// </summary>
            private string _value;

            /// <summary>
            /// Store the unit (units) of the value
            /// </summary>
            private string _unit;

            /// <summary>
            /// Type of the variable
            /// </summary>
            public string Type
            {
                get { return _type; }
                set { _type = value; }
            }

            /// <summary>
            /// Value of the variable
            /// </summary>
            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }

            /// <summary>
            /// Unit of the value
            /// </summary>
            public string Unit
            {
                get { return _unit; }
                set { _unit = value; }
            }

            #endregion

            #region Constructors

            /// <summary>
            /// Create a blank SerializableVariableData
            /// </summary>
            public SerializableVariableData() { }

            /// <summary>
            /// Create a SerializableVariableData with the given <see cref="Type"/> (tid), <see cref="Unit"/> (units) and <see cref="Value"/>
            /// </summary>
            /// <param name="Type">Type of the variable name C++ like</param>
            /// <param name="Unit">Unit of the variable</param>
            /// <param name="Value">value of the variable</param>
            public SerializableVariableData(string Type, string Unit, string Value)
            {
                _unit = Unit;
                _type = Type;
                _value = Value;
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Simple KeyValuePair implementation
        /// </summary>
        /// <typeparam name="K">Key</typeparam>
        /// <typeparam name="V">Value</typeparam>
        public class KeyValuePair<K, V>
        {
            #region Properties

            /// <summary>
            /// Key
            /// </summary>
            public K Key { get; set; }

            /// <summary>
            /// Value
            /// </summary>
            public V Value { get; set; }

            #endregion

            #region Constructors

            /// <summary>
            /// Create a blank KeyValuePair
            /// </summary>
            public KeyValuePair()
            {
                
            }

            /// <summary>
            /// Create a KeyValuePair with the given <see cref="Key"/> and <see cref="Value"/>
            /// </summary>
            /// <param name="key">key</param>
            /// <param name="value">value</param>
            public KeyValuePair(K key, V value)
            {
                Key = key;
                Value = value;
            }

            #endregion
        }

        /// <summary>
        /// Define a SerializableModule = KeyValuePair with key = Module name and Value = <see cref="SerializableModuleData"/>
        /// </summary>
        [Serializable]
        [XmlType(TypeName = "Module")]
        public class SerializableModule : KeyValuePair<string, SerializableModuleData>
        {
            #region Constructors

            /// <summary>
            /// Create a blank SerializableModule
            /// </summary>
            public SerializableModule() : base(){}

            /// <summary>
            /// Create a SerializableModule with the given <see cref="KeyValuePair{K,V}.Key"/> and <see cref="KeyValuePair{K,V}.Value"/>
            /// </summary>
            /// <param name="Key">the module name</param>
            /// <param name="Value">the <see cref="SerializableModuleData"/> with the <see cref="SerializableVariableData"/> it contains </param>
            public SerializableModule(string Key, SerializableModuleData Value) : base(Key, Value)
            {
                
            }

            #endregion
        }

        /// <summary>
        /// Define a SerializableVariable = KeyValuePair with key = Variable name and Value = <see cref="SerializableVariableData"/>
        /// </summary>
        [Serializable]
        [XmlType(TypeName = "Variable")]
        public class SerializableVariable : KeyValuePair<string, SerializableVariableData>
        {
            #region Constructors

            /// <summary>
            /// Create a blank SerializableVariable
            /// </summary>
            public SerializableVariable() : base() {}

            /// <summary>
            /// Create a SerializableVariable with the given <see cref="KeyValuePair{K,V}.Key"/> and <see cref="KeyValuePair{K,V}.Value"/>
            /// </summary>
            /// <param name="Key">the variable name</param>
            /// <param name="Value">the <see cref="SerializableVariableData"/></param>
            public SerializableVariable(string Key, SerializableVariableData Value) : base(Key, Value)
            {

            }

            #endregion
        }

        /// <summary>
        /// Mutex to make the code thread safe.
        /// </summary>
        public static Mutex mutex = new Mutex();

        /// <summary>
        /// Create a blank <see cref="ConfigHandler"/>
        /// </summary>
        protected ConfigHandler()
        { }

        /// <summary>
        /// Fill the <see cref="Modules"/> dictionary from the serializable
        /// </summary>
        /// <param name="SerializableVariables">list containing the <see cref="SerializableModule"/> that will be converted to <see cref="ModuleData"/> </param>
        public void MakeFromSerializable(List<SerializableModule> SerializableVariables)
        {
            //remove the old content
            Modules = new Dictionary<string, ModuleData>();

            //for every module serialized
            foreach (var SerializableModule in SerializableVariables)
            {
                //Add to the modules dictionary the <module name, ModuleData>. ModuleData is in fact the variable name with it's value and more info
                Modules.Add(SerializableModule.Key, new ModuleData(TranslateToDictionary(SerializableModule.Value.Variables, SerializableModule.Key)));
            }
        }

        /// <summary>
        /// Fill a list of <see cref="SerializableModule"/> with the given <see cref="Modules"/> values.
        /// </summary>
        /// <returns>List containing the <see cref="SerializableModule"/> </returns>
        public List<SerializableModule> MakeSerializable()
        {
            //create the empty lsit
            var SerializableModules = new List<SerializableModule>();

            //for every module
            foreach (var module in Modules)
            {
                //add its module name with its variable in the form of a serializable data
                SerializableModules.Add(new SerializableModule(module.Key, new SerializableModuleData(TranslateToKeyValue(module.Value.Variables))));
            }

            // One entry per module, in the dictionary's enumeration order. An empty Modules gives
            // an empty list.
            return SerializableModules;
        }

        /// <summary>
        /// Fill a dictionary of <see cref="VariableData"/> from the serializable must of the time it's called from <see cref="MakeFromSerializable"/>
        /// </summary>
        /// <param name="KeyValueList">the serializable module variables</param>
        /// <param name="Module">its module name</param>
        /// <returns>The filled <see cref="VariableData"/></returns>
        private static Dictionary<string, VariableData> TranslateToDictionary(List<SerializableVariable> KeyValueList, string Module)
        {
            //define a variable with variable name and datas
            var Variables = new Dictionary<string, VariableData>();

            //for every variable in the module
            foreach (var SerializableVariable in KeyValueList)
            {
                //add the variable's information in the form of a VariableData structure
                Variables.Add(SerializableVariable.Key, new VariableData(SerializableVariable.Value.Type, SerializableVariable.Value.Unit, SerializableVariable.Value.Value, Module, SerializableVariable.Key));
            }

            // Add throws ArgumentException if the list holds the same variable name twice, so the
            // result never has duplicate keys. Each VariableData is given the module name and its
            // own key, which the serialized entry does not store separately.
            return Variables;
        }

        /// <summary>
        /// Fill a list of <see cref="SerializableVariable"/> that will contain a module name and the <see cref="SerializableVariableData"/> of the variables it contains . Must of the time called from <see cref="MakeSerializable"/>
        /// </summary>
        /// <param name="Dictionary"><see cref="VariableData"/> of the <see cref="Modules"/> that will be made serializable</param>
        /// <returns> the serializable</returns>
        private static List<SerializableVariable> TranslateToKeyValue(Dictionary<string, VariableData> Dictionary)
        {
            //create its empty list
            var KeyValuePairList = new List<SerializableVariable>();

            //for every variable data
            foreach (var data in Dictionary)
            {
                //add it in the form of a serializable data
                KeyValuePairList.Add(new SerializableVariable(data.Key, new SerializableVariableData(data.Value.Type, data.Value.Unit, data.Value.Value)));
            }

            // Only type, unit and value go into the serialized form. The names survive only as the
            // module key and this entry's key, and event subscriptions on the VariableData are not
            // carried over.
            return KeyValuePairList;
        }

        /// <summary>
        /// Parse a row in the format (module) description (tid) name = value (units) into string[]
        /// </summary>
        /// <param name="Row">string containing the row </param>
        /// <returns> [0] module, [1] description, [2] type, [3] variable name, [4] value, [5] unit, the last ones may be missing</returns>
        protected static string[] RowParser(string Row)
        {
            #region parameters

            //if the row is empty return null, we don't want to treat this situation as an exception
            if (Row == "") return null;

            //create an empty list to contain our parsed elements
            List<string> list = new List<string>();

            //define our char * equivalent pointer
            int pointer = 0;

            //increment the pointer until parenthesis or comments are met
            while (pointer < Row.Length && Row[pointer] != '(' && Row[pointer] != '/') pointer++;

            //if we are at the row end or met comments there is a problem in the format, we don't want to treat this situation as an exception
            if (pointer >= Row.Length || Row[pointer] == '/') return null;

            #endregion

            #region module

            //go to the char where the parenthesis opened
            int start = pointer;

            //increment the pointer until the parenthesis is closed
            do
            {
                // Returns null for an empty row, a row with no '(' at all, or a row where a '/'
                // comes before the first '('. Returns the one-field {"labview_only"} when no
                // second '(' follows the description. Otherwise returns 4 to 6 fields: the name
                // alone, then the value, then the unit. Example: "(spont_breath)  Rate  (float)
                // breathing_rate = 12 (bpm)" gives "(spont_breath)", "Rate", "(float)",
                // "breathing_rate", "12", "(bpm)". This do-while first steps past the '(' itself.
                // A row with no ')' after it returns null.
                pointer++;
            } while (pointer < Row.Length && Row[pointer] != ')');
            if (pointer >= Row.Length) return null;

            //the parenthesis are kept
            int length = pointer - start;

            //convert our char * pointer to a real string
            list.Add(Row.Substring(start, length + 1));

            #endregion

            #region description

            //increment the pointer to the next token we need (could be a space or tabulation).
            do
            {
                // Steps past the closing ')' first and then over blanks, so start lands on the
                // first character of the description. A row that ends right after the module ')'
                // throws here.
                pointer++;
            } while (Row[pointer] == ' ' || Row[pointer] == '\t');

            //go to the char where the description starts
            start = pointer;

            //increment the pointer until an opening parenthesis is met
            while (pointer < Row.Length && Row[pointer] != '(') pointer++;

            //if we are at the row end the variable is for labview only, notify the user
            if (pointer >= Row.Length) return new [] {"labview_only"};

            //we don't want the eventual tab or token before the opening parenthesis
            length = pointer - start;

            //this loop decrements the length to remove the trailing blank tokens. As example if the row contains (module)   description   (type)
            do
            {
                // length starts one past the last character before '(', and the first decrement
                // lands on that character. Example: in "(m) abc  (t)", start is 4 and '(' is at 9,
                // so length goes 5 -> 4 -> 3 -> 2 and Substring(4, 3) gives "abc".
                length--;
            } while (Row[start + length] == ' ' || Row[start + length] == '\t');

            //convert our char * pointer to a real string
            list.Add(Row.Substring(start, length + 1));

            #endregion

            #region type

            //set the pointer to the opening parenthesis met earlier
            start = pointer;

            //increment the pointer until the parenthesis is closed
            do
            {
                // The type keeps its parentheses, e.g. "(float)". The search starts after the '('
                // and returns null if no ')' follows.
                pointer++;
            } while (pointer < Row.Length && Row[pointer] != ')');
            if (pointer >= Row.Length) return null;

            //the parenthesis are kept
            length = pointer - start;

            //convert our char * pointer to a real string
            list.Add(Row.Substring(start, length + 1));

            #endregion

            #region variable name

            //increment the pointer to the next token we need
            do
            {
                // Steps past the type ')' and any blanks. The name then runs up to '=', and a row
                // with no '=' returns null.
                pointer++;
            } while (Row[pointer] == ' ' || Row[pointer] == '\t');

            //go to the char where the variable name starts
            start = pointer;

            //increment the pointer until the equal is met, we do it as we don't care what we actually met, we want the equal symbol
            while (pointer < Row.Length && Row[pointer] != '=') pointer++;
            if (pointer >= Row.Length) return null;

            //we need the base length of the string
            length = pointer - start;

            //this loop decrements the length to remove the trailing blank tokens. As example if the row contains name =
            do
            {
                // Same backward trim as for the description, so "name   =" keeps "name".
                length--;
            } while (Row[start + length] == ' ' || Row[start + length] == '\t');

            //convert our char * pointer to a real string
            list.Add(Row.Substring(start, length + 1));

            //move the pointer after the equal symbol
            pointer++;

            #endregion

            #region value and unit

            //if we are at the row end return only the data
            if (pointer >= Row.Length) return list.ToArray();

            //increment the pointer to the next token we need
            while(pointer < Row.Length && (Row[pointer] == ' ' || Row[pointer] == '\t')) pointer++;

            //if we are at the row end return only the data
            if (pointer >= Row.Length) return list.ToArray();

            //go to the char where the value starts
            start = pointer;

            //increment the pointer until an opening parenthesis is met or the row ends
            while (pointer < Row.Length && Row[pointer] != '(') pointer++;

            // No '(' follows the value, so there is no unit and the result has 5 fields. A row
            // that ends at '=', or has only blanks after it, has already returned 4 fields.
            if (pointer >= Row.Length)
            {
                //the value goes until the row end
                length = Row.Length - start;

                //this loop decrements the length to remove the trailing blank tokens. As example if the row contains = value   
                do
                {
                    // start sits on a non-blank character, so this backward trim always stops at
                    // or after it and the value is never empty.
                    length--;
                } while (Row[start + length] == ' ' || Row[start + length] == '\t');

                //convert our char * pointer to a real string
                list.Add(Row.Substring(start, length + 1));
            }
            else
            {
                //we don't want the eventual tab or token before the opening parenthesis
                length = pointer - start;

                //this loop decrements the length to remove the trailing blank tokens. As example if the row contains value  (unit)
                do
                {
                    // Trims the blanks between value and unit, so "12  (bpm)" keeps "12".
                    length--;
                } while (Row[start + length] == ' ' || Row[start + length] == '\t');

                //convert our char * pointer to a real string
                list.Add(Row.Substring(start, length + 1));

                //set the pointer to the opening parenthesis of the unit
                start = pointer;

                //increment the pointer until the parenthesis is closed
                do
                {
                    // The unit keeps its parentheses. A '(' with no ')' after it returns null.
                    pointer++;
                } while (pointer < Row.Length && Row[pointer] != ')');
                if (pointer >= Row.Length) return null;

                //the parenthesis are kept
                length = pointer - start;

                //convert our char * pointer to a real string
                list.Add(Row.Substring(start, length + 1));

            }

            #endregion

            //send our array
            return list.ToArray();
        }

        #region event handlers

        /// <summary>
        /// Event handler writing the whole configuration to file
        /// </summary>
        /// <param name="sender"><see cref="VariableData"/> that raised the event</param>
        /// <param name="e"></param>
        public void WriteToASL(object sender, EventArgs e)
        {
            // Matches the EventHandler signature so it can be subscribed to
            // VariableData.SendEvent. sender and e are ignored, and every raise rewrites the whole
            // configuration.
            WriteFull();
        }

        #endregion
        #region functions to implement

        /// <summary>
        /// Fill the <see cref="ConfigHandler"/> using a directory
        /// </summary>
        /// <param name="Directory">Directory from which to read</param>
        public abstract void MakeFromFile(string Directory);

        /// <summary>
        /// Fill the <see cref="ConfigHandler"/> from a predefined directory
        /// </summary>
        public abstract void MakeFromFile();

        /// <summary>
        /// Write all the content of the <see cref="Modules"/> dictionary to file
        /// </summary>
        public abstract void WriteFull();

        /// <summary>
        /// Write all the content of the given <see cref="Modules"/> dictionary to file
        /// </summary>
        /// <param name="Module">module name of the module to be written</param>
        /// <param name="overwrite"> used internally to insert the header or not</param>
        public abstract void WriteModule(string Module, bool overwrite);
        #endregion

    }
}
