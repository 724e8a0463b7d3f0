// Stand-in for Cinch's Mediator: delivers a message to every handler registered under its name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cinch
{
    public sealed class Mediator
    {
        private static readonly Mediator instance = new Mediator();

        private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();

        private Mediator()
        {
        }

        public static Mediator Instance
        {
            get { return instance; }
        }

        public void RegisterHandler<T>(string message, Action<T> handler)
        {
            lock (handlers)
            {
                List<Delegate> list;
                if (!handlers.TryGetValue(message, out list))
                {
                    list = new List<Delegate>();
                    handlers.Add(message, list);
                }
                list.Add(handler);
            }
        }

        /// <summary>
        /// Calls, on the caller's thread, each handler registered under the message whose
        /// parameter type accepts the argument. Returns false when none was called.
        /// </summary>
        public bool NotifyColleagues<T>(string message, T parameter)
        {
            Delegate[] targets;
            lock (handlers)
            {
                List<Delegate> list;
                if (!handlers.TryGetValue(message, out list))
                {
                    return false;
                }
                targets = list.ToArray();
            }

            bool delivered = false;
            foreach (Delegate target in targets)
            {
                var typed = target as Action<T>;
                if (typed != null)
                {
                    typed(parameter);
                    delivered = true;
                    continue;
                }
                Type parameterType = target.Method.GetParameters().Single().ParameterType;
                if (parameter == null ? !parameterType.IsValueType : parameterType.IsInstanceOfType(parameter))
                {
                    target.DynamicInvoke(parameter);
                    delivered = true;
                }
            }
            return delivered;
        }
    }

    /// <summary>
    /// Marks a method as the handler of a mediator message. Handlers are registered with
    /// Mediator.RegisterHandler, so the attribute only documents them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MediatorMessageSinkAttribute : Attribute
    {
        public MediatorMessageSinkAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
