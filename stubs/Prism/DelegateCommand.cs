// Stand-in for Prism's DelegateCommand: only the members the tester calls.
using System;
using System.Threading;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => this.canExecuteMethod();

        public void Execute(object parameter) => this.executeMethod();

        /// <summary>
        /// Raises CanExecuteChanged on the context the command was built on, posting it there when
        /// called from another thread.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (this.context == null || this.context == SynchronizationContext.Current)
            {
                this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                this.context.Post(_ => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            }
        }
    }
}
