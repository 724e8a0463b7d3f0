/*
 * Wraps the TelreroDFU device for the view. The four display properties read straight from the
 * engine and hold no value of their own, so the view sees new values only when change
 * notifications are raised for the engine's status events. Opening a file goes to the engine at
 * once. Starting the upgrade is a round trip: UpgradeCommand only broadcasts a message, and
 * StartUpgrade, called later, checks the engine and starts it. Errors reach the user through the
 * injected message box service.
 */
using System;
using System.ComponentModel;
using Cinch;
using Telrero.DFULib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// The upgrade view's model: picks the firmware file and starts TelreroDFU's upgrade of the
    /// connected device. MainWindowViewModel asks for the upgrade through UpgradeCommand
    /// ("UpgradeExecuteCommandMessage") so that it can keep the settings, then calls StartUpgrade.
    /// </summary>
    public class UpgradeViewModel : Cinch.ViewModelBase
    {
        #region Data
        private IUIVisualizerService uiVisualizerService;
        private IMessageBoxService messageBoxService;
        private IOpenFileService openFileService;

        /// <summary>
        /// Argument objects built once and reused by every notification.
        /// </summary>
        static PropertyChangedEventArgs deviceModeStringChangeArgs = ObservableHelper.CreateArgs<UpgradeViewModel>(x => x.DeviceModeString);
        static PropertyChangedEventArgs fileNameChangeArgs = ObservableHelper.CreateArgs<UpgradeViewModel>(x => x.FileName);
        static PropertyChangedEventArgs statusStringChangeArgs = ObservableHelper.CreateArgs<UpgradeViewModel>(x => x.StatusString);
        static PropertyChangedEventArgs progressPercentChangeArgs = ObservableHelper.CreateArgs<UpgradeViewModel>(x => x.ProgressPercent);
        #endregion

        #region Constructor
        public UpgradeViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService, IOpenFileService openFileService)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;
            this.openFileService = openFileService;

            OpenFileCommand = new SimpleCommand<object, object>(ExecuteOpenFileCommand);
            UpgradeCommand = new SimpleCommand<object, object>(ExecuteUpgradeCommand);

            // The engine tells of its status and progress by events, not by property changes.
            TelreroDFU.Instance.Device.UpgradeStatusChanged += OnDeviceStatusChanged;
            // Both events go to one handler, which re-announces all four properties.
            TelreroDFU.Instance.Device.DeviceStatusChanged += OnDeviceStatusChanged;
        }
        #endregion

        #region Properties
        public SimpleCommand<object, object> OpenFileCommand { get; private set; }
        public SimpleCommand<object, object> UpgradeCommand { get; private set; }

        /// <summary>
        /// The device's mode (normal, DFU, ...) as the upgrade engine names it.
        /// </summary>
        public string DeviceModeString
        {
            get { return TelreroDFU.Instance.Device.DeviceModeString; }
        }

        public string FileName
        {
            get { return TelreroDFU.Instance.Device.FileName; }
        }

        public string StatusString
        {
            get { return TelreroDFU.Instance.Device.StatusString; }
        }

        public byte ProgressPercent
        {
            get { return TelreroDFU.Instance.Device.ProgressPercent; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Starts the upgrade of the connected device with the opened file.
        /// </summary>
        public void StartUpgrade()
        {
            Telrero.DFULib.UpgradeDevice device = TelreroDFU.Instance.Device;
            // The engine decides whether a start is allowed; when it refuses, the user gets an
            // error rather than nothing.
            if (!device.CanExecuteStartUpgradeCommand())
            {
                messageBoxService.ShowError("The upgrade cannot start: open a valid firmware file with a device connected.");
                return;
            }
            device.ExecuteStartUpgradeCommand(-1);
            // Raised at once so that the view re-reads the mode after the start, without waiting
            // for an engine event.
            NotifyPropertyChanged(deviceModeStringChangeArgs);
        }

        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            // The events give no hint of what changed, so all four properties are announced.
            NotifyPropertyChanged(deviceModeStringChangeArgs);
            NotifyPropertyChanged(fileNameChangeArgs);
            NotifyPropertyChanged(statusStringChangeArgs);
            NotifyPropertyChanged(progressPercentChangeArgs);
        }

        private void ExecuteOpenFileCommand(object args)
        {
            Telrero.DFULib.UpgradeDevice device = TelreroDFU.Instance.Device;
            // When the engine will not open a file at this point, the command does nothing and
            // shows no dialog.
            if (!device.CanExecuteOpenFileCommand())
            {
                return;
            }
            openFileService.Filter = "Firmware files (*.dfu;*.zedfu)|*.dfu;*.zedfu";
            // ShowDialog returns a nullable bool, and only an explicit true, meaning a file was
            // chosen, goes on to the engine. A false from the engine's open means the file was
            // rejected.
            if (openFileService.ShowDialog(null) == true && !device.ExecuteOpenFileCommand(openFileService.FileName))
            {
                messageBoxService.ShowError(String.Format("{0} is not a firmware file this device takes.", openFileService.FileName));
            }
        }

        private void ExecuteUpgradeCommand(object args)
        {
            // Only announces the request, with the value true; nothing is started here.
            Mediator.Instance.NotifyColleagues<bool>("UpgradeExecuteCommandMessage", true);
        }
        #endregion
    }
}
