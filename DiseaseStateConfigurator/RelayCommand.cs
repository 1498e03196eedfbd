using System;
using System.Windows.Input;

namespace DiseaseStateConfigurator
{
    /// <summary>
    /// ICommand that forwards to delegates. With no predicate the command is always enabled.
    /// </summary>
    class RelayCommand : ICommand
    {
        #region Fields
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        #endregion Fields

        #region Constructors
        public RelayCommand(Action<object> execute)
           : this(execute, null) { }
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Guard the execute parameter to make sure its not null
            if (execute == null)
                throw new ArgumentNullException("execute");

            // Assign the parameter to our internal field
            _execute = execute;

            // Assign the CanExecute condition
            // This can be null since its allowed for a command to always be
            // executable.
            _canExecute = canExecute;
        }
        #endregion Constructors


        #region ICommand Members

        /// <summary>
        /// Can command execute event
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always execute.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// Can execute changed event
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Hooks into CommandManager.RequerySuggested, so WPF re-queries CanExecute on input
            // and focus changes without an explicit raise.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        /// <summary>
        /// Execute command event
        /// </summary>
        public void Execute(object parameter)
        {
            // The parameter is passed through unchanged; RemoveExecute relies on it being a
            // MenuItem.
            _execute(parameter);
        }

        #endregion
    }
}
