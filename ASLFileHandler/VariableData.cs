using System;

namespace ASLFileHandler
{
    /// <summary>
    /// Structure storing the information about a variable : type ("tid" in C++), value and units
    /// </summary>
    public class VariableData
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
        /// The name of the module of the current file, used to write only the variable name when required
        /// </summary>
        private readonly string _module;

        /// <summary>
        /// The name of the variable of the current variable, used to write only the variable name when required
        /// </summary>
        private readonly string _variable;


        #region events

        /// <summary>
        /// Event raised when something sent to the serial
        /// </summary>
        public event EventHandler SendEvent;
        /// <summary>
        /// OnSend of <see cref="SendEvent"/>, raiser
        /// </summary>
        /// <param name="e">event arg</param>
        private void OnSend(System.EventArgs e)
        {
            // The null check makes raising with no subscribers do nothing.
            if (SendEvent != null) SendEvent(this, e);
        }

        /// <summary>
        /// Event raised when the value has been modified
        /// </summary>
        public event EventHandler ValueChanged;
        /// <summary>
        /// OnSend of <see cref="ValueChanged"/>, raiser
        /// </summary>
        /// <param name="e"></param>
        private void OnValueChanged(System.EventArgs e)
        {
            if (ValueChanged != null) ValueChanged(this, e);
        }

        #endregion

        /// <summary>
        /// The name of the module of the current file, used to write only the variable name when required
        /// </summary>
        public string Module { get { return _module; } }

        /// <summary>
        /// The name of the variable of the current file, used to write only the variable name when required
        /// </summary>
        public string Variable { get { return _variable; } }

        /// <summary>
        /// Type of the variable
        /// </summary>
        public string Type { get { return _type; } }

        /// <summary>
        /// Value of the variable
        /// </summary>
        /// <value>The new value</value>
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Assigning Value always raises SendEvent, even when the value is unchanged. The
                // SetValue overloads raise ValueChanged instead. A variable whose SetValue is
                // wired to another's SendEvent therefore does not raise SendEvent again, and no
                // loop forms.
                OnSend(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Unit of the value
        /// </summary>
        public string Unit { get { return _unit; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Create a blank <see cref="VariableData"/>
        /// </summary>
        public VariableData(string Type, string Unit)
        {
            // Module, Variable and Value stay null with this constructor.
            _unit = Unit;
            _type = Type;
        }

        /// <summary>
        /// Create a blank <see cref="VariableData"/> with the given <see cref="Type"/>, <see cref="Unit"/>, <see cref="Module"/>, <see cref="Variable"/>
        /// </summary>
        /// <param name="Type">Type of the variable name C++ like</param>
        /// <param name="Unit">Unit of the variable</param>
        /// <param name="Module">name of the module</param>
        /// <param name="Variable">name of the variable</param>
        public VariableData(string Type, string Unit, string Module, string Variable)
        {
            // Value stays null with this constructor.
            _module = Module;
            _variable = Variable;
            _unit = Unit;
            _type = Type;
        }

        /// <summary>
        /// Create a <see cref="VariableData"/> with the given <see cref="Type"/> (tid), <see cref="Unit"/> (units) and <see cref="Value"/>
        /// </summary>
        /// <param name="Type">Type of the variable name C++ like</param>
        /// <param name="Unit">Unit of the variable</param>
        /// <param name="Value">value of the variable</param>
        public VariableData(string Type, string Unit, string Value)
        {
            // Module and Variable stay null with this constructor.
            _unit = Unit;
            _type = Type;
            _value = Value;
        }

        /// <summary>
        /// Create a fully initialized <see cref="VariableData"/> with the given <see cref="Type"/> (tid), <see cref="Unit"/> (units), <see cref="Value"/>, <see cref="Module"/> and <see cref="Variable"/>
        /// </summary>
        /// <param name="Type">Type of the variable name C++ like</param>
        /// <param name="Unit">Unit of the variable</param>
        /// <param name="Value">value of the variable</param>
        /// <param name="Module">name of the module</param>
        /// <param name="Variable">name of the variable</param>
        public VariableData(string Type, string Unit, string Value, string Module, string Variable)
        {
            _module = Module;
            _variable = Variable;
            _value = Value;
            _unit = Unit;
            _type = Type;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Update the current type and unit if were modified in the remote control variables file
        /// </summary>
        /// <param name="Type">new variable type</param>
        /// <param name="Unit">new variable unit</param>
        public void SetInfo(string Type, string Unit)
        {
            // Changes type and unit without raising either event.
            _type = Type;
            _unit = Unit;
        }


        /// <summary>
        /// Update the current value
        /// </summary>
        /// <param name="sender">Source of the event trough casting</param>
        /// <param name="e">event arguments</param>
        public void SetValue(object sender, EventArgs e)
        {
            //cast sender as vriable data
            VariableData SentValue = sender as VariableData;
            // sender must be a VariableData, or the cast gives null and this line throws
            // NullReferenceException. The field is set directly so SendEvent is not raised.
            _value = SentValue.Value;

            // Only ValueChanged is raised, so SendEvent subscribers are not told of this update.
            OnValueChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Overload to update the current value
        /// </summary>
        /// <param name="value"> new value</param>
        public void SetValue(string value)
        {
            // The field is set directly, as above, so SendEvent is not raised.
            _value = value;
            OnValueChanged(EventArgs.Empty);
        }
        #endregion
    }
}
