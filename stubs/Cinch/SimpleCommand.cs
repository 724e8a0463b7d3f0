// Stand-in for Cinch's SimpleCommand and EventToCommandArgs: an ICommand that runs its delegates.
using System;
using System.Windows.Input;

namespace Cinch
{
    public class SimpleCommand<T1, T2> : ICommand
    {
        private readonly Func<T1, bool> canExecuteMethod;
        private readonly Action<T2> executeMethod;

        public SimpleCommand(Action<T2> executeMethod)
            : this(null, executeMethod)
        {
        }

        public SimpleCommand(Func<T1, bool> canExecuteMethod, Action<T2> executeMethod)
        {
            this.canExecuteMethod = canExecuteMethod;
            this.executeMethod = executeMethod;
        }

        /// <summary>
        /// WPF asks again whenever its CommandManager suggests a requery. The CommandManager
        /// (PresentationCore) is reached only when a WPF command source subscribes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (canExecuteMethod != null)
                {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (canExecuteMethod != null)
                {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        public bool CanExecute(T1 parameter)
        {
            return canExecuteMethod == null || canExecuteMethod(parameter);
        }

        public void Execute(T2 parameter)
        {
            executeMethod?.Invoke(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter is T1 ? (T1)parameter : default(T1));
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter is T2 ? (T2)parameter : default(T2));
        }
    }

    /// <summary>
    /// What an event-to-command trigger hands its command: the event's sender and arguments and
    /// the trigger's CommandParameter.
    /// </summary>
    public class EventToCommandArgs
    {
        public EventToCommandArgs(object sender, ICommand commandRan, object commandParameter, EventArgs eventArgs)
        {
            Sender = sender;
            CommandRan = commandRan;
            CommandParameter = commandParameter;
            EventArgs = eventArgs;
        }

        public object Sender { get; private set; }

        public ICommand CommandRan { get; private set; }

        public object CommandParameter { get; private set; }

        public EventArgs EventArgs { get; private set; }
    }
}
