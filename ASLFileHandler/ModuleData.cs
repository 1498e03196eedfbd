using System.Collections.Generic;

namespace ASLFileHandler
{
    /// <summary>
    /// Structure containing the variables of a module
    /// </summary>
    public class ModuleData
    {

        /// <summary>
        /// Dictionary containing the variable's name of the module with its value
        /// </summary>
        public Dictionary<string, VariableData> Variables
        {
            get { return _variables; }
            set { _variables = value; }
        }

        /// <summary>
        /// Internal store of the <see cref="Variables"/> property
        /// </summary>
        private Dictionary<string, VariableData> _variables = new Dictionary<string, VariableData>();


        /// <summary>
        /// Create a blank <see cref="ModuleData"/>
        /// </summary>
        public ModuleData()
        { }

        /// <summary>
        /// Create a <see cref="ModuleData"/> with a filled <see cref="Variables"/> dictionary
        /// </summary>
        /// <param name="Variables">Variables to be contained in the module</param>
        public ModuleData(Dictionary<string, VariableData> Variables)
        {
            // Keeps the given dictionary itself, so it is shared with the caller, not copied.
            _variables = Variables;
        }

        /// <summary>
        /// Add the variable's key pair to the <see cref="Variables"/> dictionary
        /// </summary>
        /// <param name="VariableName">The name of the variable</param>
        /// <param name="Variable">The variable name and its content</param>
        public void AddVariable(string VariableName, VariableData Variable)
        {
            // Dictionary.Add throws ArgumentException on a name already present. Callers that may
            // repeat a name check ContainsKey first.
            Variables.Add(VariableName, Variable);
        }

    }
}
