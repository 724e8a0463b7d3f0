// Stand-in for Cinch's Dispatcher extension: runs an action on the dispatcher's thread.
using System;
using System.Windows.Threading;

namespace Cinch
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action at once when called on the dispatcher's thread, otherwise invokes it
        /// there and waits.
        /// </summary>
        public static void InvokeIfRequired(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action, DispatcherPriority.Normal);
            }
        }
    }
}
