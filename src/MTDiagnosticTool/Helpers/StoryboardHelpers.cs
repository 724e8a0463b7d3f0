/*
 * Registers two attached dependency properties on StoryboardHelpers: an ICommand and a Storyboard,
 * each defaulting to null. Each has the static Get/Set pair WPF uses to reach an attached property
 * from XAML or code. The accessors only read or write the value on the object passed in, so they
 * check nothing and a null object throws.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MTDiagnosticTool.Helpers
{
    /// <summary>
    /// Attached properties read by StoryboardListener (the command to run when a storyboard
    /// completes) and StoryboardStarter (the storyboard to begin).
    /// </summary>
    public static class StoryboardHelpers
    {
        /// <summary>
        /// For XAML to find the property, the registered name has to match the accessor pair, so
        /// "Completed" goes with GetCompleted and SetCompleted.
        /// </summary>
        public static readonly DependencyProperty CompletedProperty = DependencyProperty.RegisterAttached("Completed", typeof(ICommand), typeof(StoryboardHelpers), new PropertyMetadata(null));

        public static readonly DependencyProperty StoryboardProperty = DependencyProperty.RegisterAttached("Storyboard", typeof(Storyboard), typeof(StoryboardHelpers), new PropertyMetadata(null));

        public static ICommand GetCompleted(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(CompletedProperty);
        }

        public static void SetCompleted(DependencyObject obj, ICommand value)
        {
            obj.SetValue(CompletedProperty, value);
        }

        public static Storyboard GetStoryboard(DependencyObject obj)
        {
            return (Storyboard)obj.GetValue(StoryboardProperty);
        }

        public static void SetStoryboard(DependencyObject obj, Storyboard value)
        {
            obj.SetValue(StoryboardProperty, value);
        }
    }
}
