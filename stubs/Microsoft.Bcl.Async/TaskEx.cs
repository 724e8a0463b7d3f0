// Stand-in for Microsoft.Bcl.Async's TaskEx: on net48 each member forwards to Task.
using System;

namespace System.Threading.Tasks
{
    /// <summary>
    /// Unlike Microsoft.Bcl.Async's TaskEx, this stub has no Run overload for Func&lt;Task&gt;, so
    /// a delegate returning a task is not unwrapped.
    /// </summary>
    public static class TaskEx
    {
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }

        public static Task<Task> WhenAny(params Task[] tasks)
        {
            return Task.WhenAny(tasks);
        }
    }
}
