/*
 * An ICommand that forwards Execute and CanExecute to delegates given at construction, and a
 * missing predicate makes the command always executable. Change notification goes through
 * CommandManager.RequerySuggested, so bound controls re-query whenever the manager signals it, or
 * when RaiseCanExecuteChanged forces a signal.
 */
using System;
using System.Windows.Input;

namespace AuraWallpaper
{
    using System;

    /// <summary>
    ///     A command whose sole purpose is to
    ///     relay its functionality to other objects by invoking delegates.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Constructors
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is rejected here, so Execute can call it without checking.
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region ICommand Members

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameters)
        {
            return _canExecute == null || _canExecute(parameters);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        public void Execute(object parameters)
        {
            _execute(parameters);
        }

        #endregion
    }
}
