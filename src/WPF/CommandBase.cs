/*
 * Adapts a predicate and an action to WPF's ICommand. CanExecute is false when no predicate was
 * given, Execute does nothing without an action, and CanExecuteChanged is tied to
 * CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace ActOutlookAddIn.WPF
{
    /// <summary>
    /// The synchronous twin of CommandBaseAsync.
    /// </summary>
    public class CommandBase : ICommand
    {
        public CommandBase(Func<object, bool> canInvoke, Action<object> action)
        {
            this.CanInvoke = canInvoke;
            this.Invoke = action;
        }

        private Func<object, bool> CanInvoke { get; set; }

        private Action<object> Invoke { get; set; }

        public bool CanExecute(object parameter)
        {
            return CanInvoke != null && CanInvoke(parameter);
        }

        public void Execute(object parameter)
        {
            this.Invoke?.Invoke(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers join WPF's global requery event, so the state is re-checked on WPF's input
            // events rather than on an explicit raise.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
