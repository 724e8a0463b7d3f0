/*
 * Shared contracts: coordinate structs with int and 16-bit fields, the IPage and ITest shapes for
 * pages and tests, and IEvent, the single-event source that StoryboardStarter subscribes to.
 */
using System;
using System.Collections.Generic;
using Cinch;

namespace MTDiagnosticTool
{
    public delegate void DummyDelegate(bool dummy);

    public struct POINT
    {
        public int x;
        public int y;
    }

    public struct POINTS
    {
        public Int16 x;
        public Int16 y;
    }


    public interface IPage
    {
        int Id { get; set; }
        string Name { get; set; }
        bool IsChecked { get; set; }
        bool IsCompleted { get; set; }

    }

    public interface ITest
    {
        int Id { get; set; }
        TestStatus Status { get; set; }
        bool IsChecked { get; set; }
        string Name { get; set; }
        string Message { get; set; }
        double ScreenWidth { get; set; }
        double ScreenHeight { get; set; }
        TestState State { get; set; }
        /// <summary>
        /// Each test holds its sensor bar view models keyed by an int.
        /// </summary>
        Dictionary<int, SensorBarViewModel> SensorBars { get; set; }
        SimpleCommand<object, object> StartTestCommand { get; set; }

    }

    public interface IEvent
    {
        event EventHandler Event;
    }
}
