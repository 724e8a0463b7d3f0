/*
 * Runs an ICommand when a storyboard finishes. The constructor subscribes to Completed, and each
 * completion executes the command stored on the dependency object with a null parameter.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MTDiagnosticTool;

namespace MTDiagnosticTool.Helpers
{
    class StoryboardListener
    {
        public DependencyObject DependencyObject { get; private set; }
        public Storyboard Storyboard { get; private set; }

        public StoryboardListener(DependencyObject dependencyObject, Storyboard storyboard)
        {
            DependencyObject = dependencyObject;
            Storyboard = storyboard;
            Storyboard.Completed += Storyboard_Completed;
        }

        void Storyboard_Completed(object sender, EventArgs e)
        {
            // The command is read when the storyboard completes, not when the listener is built,
            // so a later change to the attached value takes effect; a null value runs nothing.
            ICommand command = (ICommand)DependencyObject.GetValue(StoryboardHelpers.CompletedProperty);
            if (command != null)
                command.Execute(null);
        }
    }
}
