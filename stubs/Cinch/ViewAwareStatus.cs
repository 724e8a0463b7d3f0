// Stand-in for Cinch's IViewAwareStatus: tells a view model its view and when the view is loaded
// and unloaded.
using System;
using System.Windows;

namespace Cinch
{
    public interface IViewAwareStatus
    {
        event Action ViewLoaded;

        event Action ViewUnloaded;

        object View { get; }
    }

    /// <summary>
    /// Implemented by view models shown as popups; the visualizer hands them the popup's status.
    /// </summary>
    public interface IViewStatusAwareInjectionAware
    {
        void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService);
    }

    public class ViewAwareStatus : IViewAwareStatus
    {
        private readonly FrameworkElement view;

        public ViewAwareStatus(FrameworkElement view)
        {
            this.view = view;
            view.Loaded += (sender, e) => ViewLoaded?.Invoke();
            view.Unloaded += (sender, e) => ViewUnloaded?.Invoke();
        }

        public event Action ViewLoaded;

        public event Action ViewUnloaded;

        public object View
        {
            get { return view; }
        }
    }
}
