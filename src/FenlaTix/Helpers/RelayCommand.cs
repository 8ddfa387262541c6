/*
 * Generic ICommand that forwards execution and an optional enablement check to delegates,
 * accepting a parameter that is a T, or null when T admits null.
 */
using System;
using System.Windows.Input;

namespace FenlaTix.Helpers
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled; a null parameter reaches the
            // predicate as default(T) only when T admits null, so for int a null parameter gives
            // false.
            return _canExecute == null || (parameter is T t && _canExecute(t)) || (parameter == null && (object)default(T) == null && _canExecute(default));
        }

        public void Execute(object parameter)
        {
            // A parameter of any other type is ignored without error.
            if (parameter is T t)
                _execute(t);
            else if (parameter == null && (object)default(T) == null)
                _execute(default);
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
