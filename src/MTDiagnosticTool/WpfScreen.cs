using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MahApps.Metro.Native;

namespace MTDiagnosticTool
{
    /// <summary>
    /// The monitor a window is on, in device pixels, read through user32.
    /// </summary>
    public class WpfScreen
    {
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr NativeMonitorFromWindow(IntPtr handle, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool NativeGetMonitorInfo(IntPtr monitor, [In, Out] MONITORINFO info);

        private WpfScreen(Rect deviceBounds)
        {
            DeviceBounds = deviceBounds;
        }

        public Rect DeviceBounds { get; private set; }

        /// <summary>
        /// The monitor nearest the window, or null when there is no window.
        /// </summary>
        public static WpfScreen GetScreenFrom(Window window)
        {
            if (window == null)
            {
                return null;
            }
            IntPtr monitor = MonitorFromWindow(new WindowInteropHelper(window).Handle, MONITOR_DEFAULTTONEAREST);
            MONITORINFO info = GetMonitorInfo(monitor);
            return new WpfScreen(new Rect(info.rcMonitor.left, info.rcMonitor.top, info.rcMonitor.Width, info.rcMonitor.Height));
        }

        public static IntPtr MonitorFromWindow(IntPtr handle, uint flags)
        {
            return NativeMonitorFromWindow(handle, flags);
        }

        public static MONITORINFO GetMonitorInfo(IntPtr monitor)
        {
            MONITORINFO info = new MONITORINFO();
            NativeGetMonitorInfo(monitor, info);
            return info;
        }

        /// <summary>
        /// What of the window lies under the point, or null.
        /// </summary>
        public static HitTestResult HitTest(Window window, Point point)
        {
            if (window == null)
            {
                return null;
            }
            return VisualTreeHelper.HitTest(window, point);
        }
    }
}
