// Stand-in for Cinch's IUIVisualizerService: opens the popup window registered under a name
// (with [PopupNameToViewLookupKeyMetadata]) with the given view model as its DataContext.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Cinch
{
    public interface IUIVisualizerService
    {
        bool Show(string key, object state, bool setOwner, EventHandler<UICompletedEventArgs> completedProc);

        bool? ShowDialog(string key, object state);
    }

    public class UICompletedEventArgs : EventArgs
    {
        public UICompletedEventArgs(object state, bool? result)
        {
            State = state;
            Result = result;
        }

        public object State { get; private set; }

        public bool? Result { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PopupNameToViewLookupKeyMetadataAttribute : Attribute
    {
        public PopupNameToViewLookupKeyMetadataAttribute(string popupName, Type viewLookupKey)
        {
            PopupName = popupName;
            ViewLookupKey = viewLookupKey;
        }

        public string PopupName { get; private set; }

        public Type ViewLookupKey { get; private set; }
    }

    public class WPFUIVisualizerService : IUIVisualizerService
    {
        private readonly Dictionary<string, Type> popups = new Dictionary<string, Type>();

        public void Register(string key, Type windowType)
        {
            lock (popups)
            {
                popups[key] = windowType;
            }
        }

        /// <summary>
        /// Shows the popup without waiting; completedProc runs when it closes.
        /// </summary>
        public bool Show(string key, object state, bool setOwner, EventHandler<UICompletedEventArgs> completedProc)
        {
            Window window = CreateWindow(key, state, setOwner, false);
            if (window == null)
            {
                return false;
            }
            if (completedProc != null)
            {
                window.Closed += (sender, e) => completedProc(this, new UICompletedEventArgs(state, window.DialogResult));
            }
            window.Show();
            return true;
        }

        public bool? ShowDialog(string key, object state)
        {
            Window window = CreateWindow(key, state, true, true);
            return window == null ? null : window.ShowDialog();
        }

        private Window CreateWindow(string key, object state, bool setOwner, bool modal)
        {
            Type windowType;
            lock (popups)
            {
                if (!popups.TryGetValue(key, out windowType))
                {
                    throw new ArgumentException(string.Format("No popup is registered as \"{0}\".", key), "key");
                }
            }

            var window = (Window)Activator.CreateInstance(windowType);
            window.DataContext = state;
            if (setOwner && Application.Current != null && Application.Current.MainWindow != window)
            {
                window.Owner = Application.Current.MainWindow;
            }

            var aware = state as IViewStatusAwareInjectionAware;
            if (aware != null)
            {
                aware.InitialiseViewAwareService(new ViewAwareStatus(window));
            }

            var viewModel = state as ViewModelBase;
            if (viewModel != null)
            {
                EventHandler<CloseRequestEventArgs> onCloseRequest = (sender, e) => window.Dispatcher.InvokeIfRequired(() =>
                {
                    if (modal && e.Result.HasValue)
                    {
                        window.DialogResult = e.Result;
                    }
                    else
                    {
                        window.Close();
                    }
                });
                viewModel.CloseRequest += onCloseRequest;
                window.Closed += (sender, e) => viewModel.CloseRequest -= onCloseRequest;
            }
            return window;
        }
    }
}
