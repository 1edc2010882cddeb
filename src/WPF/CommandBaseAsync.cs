/*
 * Adapts a predicate and an async delegate to WPF's ICommand, so a bound control can start
 * asynchronous work.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ActOutlookAddIn.WPF
{
    public class CommandBaseAsync : ICommand
    {
        public CommandBaseAsync(Func<object, bool> canInvoke, Func<object, Task> action)
        {
            this.CanInvoke = canInvoke;
            this.Invoke = action;
        }

        private Func<object, bool> CanInvoke { get; set; }

        private Func<object, Task> Invoke { get; set; }

        public bool CanExecute(object parameter)
        {
            // A command without a predicate is never enabled.
            return CanInvoke != null && CanInvoke(parameter);
        }

        /// <summary>
        /// Because this is async void, the caller does not wait, and an exception from the task is
        /// rethrown on the calling synchronization context.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (this.Invoke != null)
            {
                await this.Invoke(parameter);
            }
        }

        /// <summary>
        /// Call this after state the predicate reads changes, so bound controls query CanExecute
        /// again.
        /// </summary>
        public void RaiseChanged()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CanExecuteChanged;
    }
}
