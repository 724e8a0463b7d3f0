// Stand-in for Cinch's ViewModelBase: the property-change plumbing the view models call, the
// command that closes the popup showing the view model, and Dispose.
// Its fields and member signatures use only System types, so it loads under Mono.
using System;
using System.ComponentModel;

namespace Cinch
{
    public abstract class ViewModelBase : INotifyPropertyChanged, ICinchDisposable
    {
        protected ViewModelBase()
        {
            CloseActivePopUpCommand = new SimpleCommand<object, object>(ExecuteCloseActivePopUpCommand);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by CloseActivePopUpCommand; the popup showing this view model closes with the
        /// given result.
        /// </summary>
        public event EventHandler<CloseRequestEventArgs> CloseRequest;

        /// <summary>
        /// Closes the popup that shows this view model. The parameter is the dialog result
        /// (true, false or null).
        /// </summary>
        public SimpleCommand<object, object> CloseActivePopUpCommand { get; private set; }

        protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            OnDispose();
        }

        /// <summary>
        /// Overridden by view models that free resources when disposed.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        private void ExecuteCloseActivePopUpCommand(object result)
        {
            CloseRequest?.Invoke(this, new CloseRequestEventArgs(result as bool?));
        }
    }

    public interface ICinchDisposable : IDisposable
    {
    }

    public class CloseRequestEventArgs : EventArgs
    {
        public CloseRequestEventArgs(bool? result)
        {
            Result = result;
        }

        public bool? Result { get; private set; }
    }
}
