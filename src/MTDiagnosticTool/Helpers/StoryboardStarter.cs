/*
 * Begins a storyboard each time the given IEvent source raises Event, taking the storyboard from
 * the StoryboardHelpers.StoryboardProperty value on the dependency object.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using MTDiagnosticTool;

namespace MTDiagnosticTool.Helpers
{
    class StoryboardStarter
    {
        public DependencyObject DependencyObject { get; private set; }

        public StoryboardStarter(DependencyObject dependencyObject, IEvent eventFirer)
        {
            DependencyObject = dependencyObject;
            eventFirer.Event += eventFirer_Event;
        }

        void eventFirer_Event(object sender, EventArgs e)
        {
            // The storyboard is read at firing time, so replacing the attached value later is
            // picked up.
            Storyboard storyboard = (Storyboard)DependencyObject.GetValue(StoryboardHelpers.StoryboardProperty);
            storyboard.Begin();
        }
    }
}
