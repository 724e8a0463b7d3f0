using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Telrero.DFULib;

/// <summary>
/// The upgrade engine of the application: owns the UpgradeDevice with its DeviceManagementDfu and
/// the window that receives device arrival and removal, which it hands to the device.
/// </summary>
public class TelreroDFU
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBCC_NAME_OFFSET = 28;
    private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

    private static TelreroDFU telreroDFU;
    private readonly DeviceManagementDfu deviceManagement = new DeviceManagementDfu();
    private IDisposable notificationWindow;

    private TelreroDFU()
    {
        Device = new UpgradeDevice(deviceManagement);
    }

    public static TelreroDFU Instance
    {
        get
        {
            if (telreroDFU == null)
                telreroDFU = new TelreroDFU();
            return telreroDFU;
        }
    }

    public UpgradeDevice Device { get; }

    /// <summary>
    /// Opens the notification window, once, and finds the device.
    /// </summary>
    public void Begin()
    {
        if (notificationWindow == null)
        {
            try
            {
                OpenNotificationWindow();
            }
            catch (Exception e)
            {
                // Without a window system (PresentationCore) the device is still found by polling.
                DeviceManagementDfu.LogError("TelreroDFU - no device notifications " + e.Message);
            }
        }
        Device.FindDevice();
    }

    /// <summary>
    /// The application connected to the device in normal mode; a batch waiting for it goes on.
    /// </summary>
    public void DeviceConnected()
    {
        Device.FindDevice();
    }

    /// <summary>
    /// The upgrade view was entered (true) or left (false); entering it begins device tracking.
    /// </summary>
    public void OnSelectedUpgradeMode(bool upgradeMode)
    {
        if (upgradeMode)
        {
            Begin();
        }
    }

    /// <summary>
    /// Window hook: hands the arrival or removal of a device interface to the device.
    /// </summary>
    public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        int eventType = wParam.ToInt32();
        if (msg == WM_DEVICECHANGE && lParam != IntPtr.Zero
            && (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE)
            && Marshal.ReadInt32(lParam, 4) == DeviceManagementDfu.DBT_DEVTYP_DEVICEINTERFACE)
        {
            string path = Marshal.PtrToStringAuto(new IntPtr(lParam.ToInt64() + DBCC_NAME_OFFSET));
            if (eventType == DBT_DEVICEARRIVAL)
            {
                Device.DeviceArrived(path);
            }
            else
            {
                Device.DeviceRemoved(path);
            }
        }
        return IntPtr.Zero;
    }

    private void OpenNotificationWindow()
    {
        HwndSource window = new HwndSource(new HwndSourceParameters("TelreroDFU") { ParentWindow = HWND_MESSAGE });
        window.AddHook(WndProc);
        Device.WindowHandle = window.Handle;
        notificationWindow = window;
    }
}
