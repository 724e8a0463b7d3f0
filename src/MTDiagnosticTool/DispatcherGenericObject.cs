/*
 * Pairs a Dispatcher with a single untyped argument in two read-write properties, so both can be
 * passed along as one object.
 */
using System;
using System.Windows.Threading;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Argument for delegate with one argument.
    /// </summary>
    public class DispatcherGenericObject
    {
        private Dispatcher dispatcher;
        private Object arg;
        public Dispatcher Dispatcher { get { return dispatcher; } set { dispatcher = value; } }
        public Object Object { get { return arg; } set { arg = value; } }
    }


}
