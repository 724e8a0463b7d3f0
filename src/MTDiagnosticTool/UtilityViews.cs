using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Helpers shared by the views and view models.
    /// </summary>
    public static partial class Utility
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

        /// <summary>
        /// The first element of type T named childName below parent in the visual tree, or null.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T typed = child as T;
                FrameworkElement element = child as FrameworkElement;
                if (typed != null && element != null && element.Name == childName)
                {
                    return typed;
                }
                T found = FindChild<T>(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the foreground window belongs to this process.
        /// </summary>
        public static bool ApplicationIsActivated()
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero)
            {
                return false;
            }
            int processId;
            GetWindowThreadProcessId(foreground, out processId);
            return processId == Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// A length in millimetres as pixels, for a screen of the given width in pixels and in
        /// millimetres.
        /// </summary>
        public static double MillimetersToPixels(double mm, double pixels, double physical)
        {
            return mm * pixels / physical;
        }

        /// <summary>
        /// One colour per touch id, so each finger draws in its own colour.
        /// </summary>
        public static class TouchColor
        {
            private static readonly Color[] colors =
            {
                Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, Colors.Purple,
                Colors.Brown, Colors.Magenta, Colors.Teal, Colors.Gold, Colors.Navy
            };

            public static Color GetColor(int id)
            {
                return colors[Math.Abs(id) % colors.Length];
            }
        }
    }
}
