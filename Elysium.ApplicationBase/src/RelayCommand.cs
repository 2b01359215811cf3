using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Elysium.ApplicationBase
{
    /// <summary>
    /// A command whose sole purpose is to 
    /// relay its functionality to other
    /// objects by invoking delegates. The
    /// default return value for the CanExecute
    /// method is 'true'.</summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        /// <summary>
        /// Constructor
        /// </summary>
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Fail at construction so a missing action never surfaces later as a null call in
            // Execute.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }
        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate supplied the command is always executable.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// Re-query is driven by WPF's CommandManager, so CanExecute is re-evaluated on focus and
        /// input changes rather than on an explicit raise.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
