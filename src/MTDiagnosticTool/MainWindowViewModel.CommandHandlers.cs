/*
 * Handles the main window's commands: each Execute method runs when its command fires, and each
 * CanExecute method decides whether the command is enabled. The view switches set ViewMode, copy
 * it into currentTabitem as a byte and raise the change notice, so the OperatingMode values also
 * serve as tab indices. Most device work goes through the TelreroUSB.Instance singleton, which
 * gives the connection state, the firmware revision string and the feature report writes. Several
 * handlers parse that revision with the invariant culture and pick a code path or a set of XML
 * elements by comparing it with fixed thresholds. The shared Settings model is read and replaced
 * by the load, save, default, calibration and toggle handlers, and the draw control and region
 * rectangles are shared in the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls.Dialogs;
using System.Reflection;
using System.Windows.Controls;
using System.Configuration;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Win32;
using Telrero.USBLib;
using Telrero.DFULib;
using Cinch;
using MTDiagnosticTool.Views;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Commands

        #region ShowLEDDataCommand

        /// <summary>
        /// Builds an LEDDataPopupViewModel from the current sensor bars, LED bars, selected camera
        /// and configuration, then runs its chart command to show the data. Nothing happens when no
        /// camera is selected or the USB link is down. The cameras, bars and LED bars are cloned
        /// before they are handed over, while Settings and the configuration object are passed as
        /// they are.
        /// </summary>
        private void ExecuteShowLedDataCommand(object args)
        {
            // Guard against null device
            if (this.selectedCamera == null)
            {
                // Without a selected camera, the SelectedCamera.Clone() call further down would
                // have nothing to copy.
                return;
            }

            // Guard against usb not connected
            if (!TelreroUSB.Instance.IsConnected)
            {
                return;
            }

            // Load the config on empty.
            if (XMLConfigReader.Instance.SetupConfiguration.SensorBars.Count() == 0)
            {
                XMLConfigReader.Instance.CreateConfig(null, null);
            }

            // generates the LED id list for the data table
            int max;
            // The list is rebuilt on every run, so opening the popup again does not append a
            // second set of ids.
            this.ledIds.Clear();
            // There is one id per LED along the longer side. For example, HorizontalLeds 48 and
            // VerticalLeds 32 give 48 ids, from "L 0" to "L 47".
            max = Math.Max(this.SetupConfiguration.HorizontalLeds, this.SetupConfiguration.VerticalLeds);
            for (int i = 0; i < max; i++)
            {
                this.ledIds.Add(string.Format("L {0}", i));
            }

            // make sure the led bars are property sorted
            this.LedBars = this.LedBars.OrderBy(x => x.Id).ToList();

            // The popup gets its own view model, built with the same visualizer and message box
            // services this window uses.
            LEDDataPopupViewModel ledDataPopupViewModel = new LEDDataPopupViewModel(this.uiVisualizerService, this.messageBoxService);
            ledDataPopupViewModel.LedFailColorBrush = this.ledFailColorBrush;


            ledDataPopupViewModel.TotalFailedLeds = this.TotalFailedLeds;

            // Update the device name and firmware revision every time this is run
            ledDataPopupViewModel.DeviceName = TelreroUSB.Instance.ProductString;
            // The name and revision are read from the device on every run, so a device swapped
            // since the last popup shows its own values.
            ledDataPopupViewModel.RevisionNumber = TelreroUSB.Instance.RevisionNumber;

            // The loop handles the bars in the dictionary's enumeration order. For each bar, the
            // clone goes to SensorBarsVM and a new SensorBarControl goes to SensorBars.
            foreach (KeyValuePair<int, SensorBarViewModel> pair in this.sensorBars)
            {
                // Make a copy of the camera data
                SensorBarViewModel sensorBarViewModel = pair.Value.Clone();
                foreach (CameraViewModel camera in sensorBarViewModel.Cameras)
                {
                    // Each cloned camera is pointed back at the popup's view model, not at this
                    // window.
                    camera.parentLEDDataPopupVM = ledDataPopupViewModel;
                }

                ledDataPopupViewModel.SensorBarsVM.Add(sensorBarViewModel);

                SensorBarControl sensorBarControl = new SensorBarControl();

                // The control's DataContext is the key/value pair from this view model's
                // dictionary, while SensorBarsVM above holds the clone.
                sensorBarControl.DataContext = pair;
                ledDataPopupViewModel.SensorBars.Add(sensorBarControl);
            }

            // copy the led bars
            foreach (var item in this.ledBars)
            {
                // Every LED bar is cloned one by one into the popup's own collection.
                ledDataPopupViewModel.LedBars.Add(item.Clone());
            }
            
            // Create the object to pass into the popup window.  This is done because we don't want
            // any changes made to the popup to propagate back to this window. 
            ledDataPopupViewModel.SelectedCamera = this.SelectedCamera.Clone();
            // Settings is assigned directly here, unlike the camera and the bars above, which are
            // cloned.
            ledDataPopupViewModel.Settings = this.Settings;

            // Update the model from the device first to include the firmware revision information
            XMLConfigReader.Instance.SetupConfiguration.RevisionNumber = TelreroUSB.Instance.RevisionNumber;
            // The revision is written into the configuration singleton before the popup receives
            // it, so the popup sees the revision of the connected firmware.
            ledDataPopupViewModel.SetupConfiguration = XMLConfigReader.Instance.SetupConfiguration;

            ledDataPopupViewModel.LedFailColor = this.LedFailColor;

            // This runs last, after every property above is set, because the chart command
            // presents the popup with the data it holds at this point.
            ledDataPopupViewModel.ShowLedDataChartCommand.Execute(null);
        }

        #endregion

        #region StartTestCommand

        /// <summary>
        /// Get the first selected entry in test;s collection
        /// </summary>
        /// <returns>The first selected test from selected Tests collection</returns>
        private ITest GetCurrentTest()
        {
            // Tests are scanned in collection order. Tests that are unchecked, running or finished
            // are skipped, so each call moves on to the next checked test that is still idle, and
            // the method returns null when none is left.
            foreach (ITest test in this.Tests)
            {
                if (test.IsChecked && test.Status == TestStatus.Idle)
                {
                    return test;
                }
            }

            return null;
        }

        private bool CanExecuteStartTestCommand(object args)
        {
            // Start stays disabled while TestInProgress is true, so a second test cannot be
            // started over a running one.
            return !this.TestInProgress;
        }

        /// <summary>
        /// Starts the first checked, idle test, unless CompletedTests has already reached the
        /// number of tests. For example, with 5 of 5 completed, the method returns at once.
        /// </summary>
        private void ExecuteStartTestCommand(object args)
        {
            // Guard against the case of an out of bound condition
            if (this.CompletedTests >= this.Tests.Count)
            {
                return;
            }

            ITest test;
            test = this.GetCurrentTest();
            // When GetCurrentTest finds nothing, TestInProgress is left unchanged and no test
            // starts.
            if (test != null)
            {
                // Start the command on the first test
                this.TestInProgress = true;
                // TestInProgress is set before the test's own command runs, so the Start button is
                // already disabled while the test executes.
                test.StartTestCommand.Execute(null);
            }
        }
        #endregion

        #region StopTestCommand

        /// <summary>
        /// Puts the run back at the beginning: the counter goes to zero and every test shows
        /// "Waiting" as Idle, so the next Start again picks the first checked test.
        /// </summary>
        private void ExecuteStopTestCommand(object args)
        {
            // Due to this being an async process it may leave the test model in a bad state
            this.TestInProgress = false;
            this.CompletedTests = 0;

            // Iterate through all tests,and reset their status to idle.
            foreach (ITest test in this.Tests)
            {
                test.Message = "Waiting";
                test.Status = TestStatus.Idle;
            }
        }
        #endregion

        #region SettingsViewCommand

        /// <summary>
        /// The Configuration view is offered only while SettingsViewEnabled is true.
        /// </summary>
        private bool CanExecuteSettingsViewCommand(object args)
        {
            return this.SettingsViewEnabled;
        }

        /// <summary>
        /// Switches to the Configuration tab. In Advanced mode, the wizard also gets the current
        /// settings through the mediator.
        /// </summary>
        private void ExecuteSettingsViewCommand(object args)
        {
            this.ViewMode = OperatingMode.Configuration;
            this.currentTabitem = (byte)this.ViewMode;

            // Update the wizard data
            if (this.ConfigurationViewMode == ConfigurationViewMode.Advanced)
            {
                // Only Advanced mode sends the message. Colleagues registered for
                // "UpdateWizardConfigurationDataMessage" receive this.Settings itself.
                Cinch.Mediator.Instance.NotifyColleagues<SettingsModel>
                                        ("UpdateWizardConfigurationDataMessage", this.Settings);
            }

            // currentTabitem is a field written directly, so this explicit notice is what makes
            // the bound tab control move.
            this.NotifyPropertyChanged(MainWindowViewModel.currentTabitemChangeArgs);
        }

        #endregion

        #region DiagnosticViewCommand

        private bool CanExecuteDiagnosticViewCommand(object args)
        {
            return this.DiagnosticViewEnabled;
        }

        /// <summary>
        /// Switches to the Diagnostic tab by the same steps as the settings view: set the mode,
        /// copy it as a byte, raise the notice.
        /// </summary>
        private void ExecuteDiagnosticViewCommand(object args)
        {
            this.ViewMode = OperatingMode.Diagnostic;
            this.currentTabitem = (byte)this.ViewMode;

            this.NotifyPropertyChanged(MainWindowViewModel.currentTabitemChangeArgs);
        }

        #endregion

        #region TestViewCommand

        /// <summary>
        /// The Test view is offered only while TestViewEnabled is true.
        /// </summary>
        private bool CanExecuteTestViewCommand(object args)
        {
            return this.TestViewEnabled;
        }

        /// <summary>
        /// Switches to the Test tab by the same mode, byte copy and notice steps.
        /// </summary>
        private void ExecuteTestViewCommand(object args)
        {
            this.ViewMode = OperatingMode.Test;
            this.currentTabitem = (byte)this.ViewMode;

            this.NotifyPropertyChanged(MainWindowViewModel.currentTabitemChangeArgs);
        }

        #endregion

        #region TestReportCommand

        private bool CanExecuteTestReportCommand(object args)
        {
            // The report command is always enabled.
            return true;
        }

        private void ExecuteTestReportCommand(object args)
        {
            // The report popup gets this view model as its data, so it shows the current test
            // state.
            this.uiVisualizerService.ShowDialog("TestReportPopup", this);
        }

        #endregion

        #region UpgradeViewCommand

        /// <summary>
        /// The upgrade view is offered only while UpgradeViewEnabled is true.
        /// </summary>
        private bool CanExecuteUpgradeViewCommand(object args)
        {
            return this.UpgradeViewEnabled;
        }

        /// <summary>
        /// Switches to the Upgrade tab and then tells the DFU singleton that upgrade mode was
        /// selected.
        /// </summary>
        private void ExecuteUpgradeViewCommand(object args)
        {
            // Store the old view mode.  In the case of cancelling the upgrade mode
            // then the new view will be this old view model.
            this.viewModeOld = this.ViewMode;
            this.ViewMode = OperatingMode.Upgrade;
            this.currentTabitem = (byte)this.ViewMode;

            // The tab is switched and announced before the DFU call below, so the upgrade view is
            // already visible when that call begins.
            this.NotifyPropertyChanged(MainWindowViewModel.currentTabitemChangeArgs);

            // Note this will start the upgrade:
            TelreroDFU.Instance.OnSelectedUpgradeMode(true);
        }
        #endregion

        #region HelpAboutViewCommand

        /// <summary>
        /// Shows the About dialog with this view model as its data.
        /// </summary>
        private void ExecuteAboutCommand(object args)
        {
            this.uiVisualizerService.ShowDialog("AboutPopup", this);
        }
        #endregion

        #region DrawPopupCommand

        /// <summary>
        /// Opens the "DrawPopup" dialog modally, with this view model as its data.
        /// </summary>
        private void ExecuteDrawPopupCommand(object args)
        {
            DrawPopupViewModel drawPopupViewModel = new DrawPopupViewModel();

            this.uiVisualizerService.ShowDialog("DrawPopup", this);
        }
        #endregion

        #region XMLConverterPopupCommand

        /// <summary>
        /// Command to launch the XML conversion utility
        /// </summary>
        /// <param name="args">null</param>
        private void ExecuteXMLConverterPopupCommand(object args)
        {
            // The converter gets its own view model, built with the visualizer, message box, save
            // and open file services, and is shown as a modal dialog.
            XMLConverterViewModel xmlConverterViewModel = new XMLConverterViewModel(this.uiVisualizerService, this.messageBoxService, this.saveFileService,this.openFileService);
            this.uiVisualizerService.ShowDialog("XMLConverterPopup",xmlConverterViewModel);
        }

        #endregion 

        #region MaximizeCommand

        /// <summary>
        /// Maximize is disabled while the serial input box is showing.
        /// ExecuteDialogAsyncCloseCommand clears that flag.
        /// </summary>
        private bool CanExecuteMaximizeCommand(object args)
        {
            return !this.InputSerialShowing;
        }

        /// <summary>
        /// Moves the drawing surface into a separate, non-modal "DrawPopup" window. When that
        /// window closes, OnDrawWindowClosed puts a new surface back into the device grid.
        /// </summary>
        private void ExecuteMaximizeCommand(object args)
        {
            // Do nothing if the devices are not connected.  The button isn't visible anyway in the
            // configuration view when there is no device being seen
            if (!this.DeviceDetected)
            {
                return;
            }

            // The mode is kept in a local variable because the diagnostic view command on the next
            // line overwrites viewMode.
            OperatingMode oldMode = this.viewMode;
            // Runs through the command object, so the same steps as a user click apply: the mode,
            // the tab byte and the notice.
            this.DiagnosticViewCommand.Execute(null);

            // Remove the existing draw control.
            if (this.drawControl != null)
            {
                // The control is cleared and taken out of deviceGrid, and mainDrawControl keeps a
                // reference to it. This step is skipped when no surface exists yet.
                this.drawControl.Clear();
                this.deviceGrid.Children.Remove(this.drawControl);

                // Save the reference to the main control as well
                this.mainDrawControl = this.drawControl;
            }

            // Show is non-modal here (false), so this method returns at once. OnDrawWindowClosed
            // runs when the popup closes.
            this.uiVisualizerService.Show("DrawPopup", this, false, OnDrawWindowClosed);
            // The tab goes back to the one shown before the call. This is set through the
            // CurrentTabitem property, not the field.
            this.CurrentTabitem = (byte)oldMode;
        }

        /// <summary>
        /// Rebuilds the drawing surface after the popup closes: a new DrawControl is placed in the
        /// grid, mirrored when needed, given the screen size and draw options, cleared, and stored
        /// as the current DrawControl.
        /// </summary>
        private void OnDrawWindowClosed(object sender, EventArgs e)
        {
            // Re-instantiate the draw control new on re-entrance within the canvas.
            DrawControl drawControl = new DrawControl(this);
            // The control starts at row 1, column 1 and spans the configured rows and columns. For
            // example, Rows 3 and Columns 5 cover rows 1 to 3 and columns 1 to 5.
            Grid.SetRowSpan(drawControl, this.SetupConfiguration.Rows);
            Grid.SetColumnSpan(drawControl, this.SetupConfiguration.Columns);
            Grid.SetRow(drawControl, 1);
            Grid.SetColumn(drawControl, 1);

            // Add the new draw control back to the main device canvas.
            this.deviceGrid.Children.Add(drawControl);

            // Mirror the draw control orientation so the stylus location feedback 
            // will be drawn in the correct position on the drawing canvas.
            drawControl.RenderTransformOrigin = new Point(0.5, 0.5);

            // With counter-clockwise orientation the control is flipped horizontally around its centre
            // (scale -1 on X). Every other orientation keeps scale 1, so stylus feedback shows on
            // the matching side.
            drawControl.RenderTransform = (this.Settings.LEDOrientation == LEDOrientation.CounterClockwise)
                                           ? new ScaleTransform(-1, 1)
                                           : new ScaleTransform(1, 1);

            // assign the screen width/height values using the scale transform
            if (Settings.ScreenWidth > 0 && Settings.ScreenHeight > 0)
            {
                // The size is copied only when both values are positive. With a zero or negative
                // width or height, the control keeps its own values.
                drawControl.ScreenWidth = Settings.ScreenWidth;
                drawControl.ScreenHeight = Settings.ScreenHeight;
            }

            // The new control takes over the current toggles, so thickness, stylus, colour and
            // draw mode match what the user set before maximizing.
            drawControl.ThicknessEnabled = this.ThicknessEnabled;
            drawControl.StylusEnabled = this.StylusEnabled;
            drawControl.DrawColorMode = this.DrawColorMode;
            drawControl.DrawMode = this.DrawMode;

            // Clear any existing data in the control
            drawControl.Clear();

            // Keep track of the draw control globally.
            this.DrawControl = drawControl;
        }

        #endregion

        #region DefaultSettingsCommand

        /// <summary>
        /// An async void wrapper, so the synchronous command handler can start ApplyDefaults
        /// without waiting for it to finish.
        /// </summary>
        private async void DefaultSettingsCommandAsync()
        {
            await ApplyDefaults();
        }


        /// <summary>
        ///  Request to write the default settings to the device.
        /// </summary>
        private void ExecuteDefaultSettingsCommand(object args)
        {
            // Stays 0.0 when the revision string does not parse. In that case neither branch below
            // runs and no defaults are sent, although Settings has already been replaced by then.
            double revision = 0.0;

            // For fail safe purposes don't allow the settings
            // to be updated unless the device is connected.
            if (!TelreroUSB.Instance.IsConnected)
            {
                return;
            }

            // A fresh SettingsModel, built by its constructor, becomes the new Settings.
            var settings = new SettingsModel();

            // Clearing the setting should keep the USB Pipe Dirty settings.
            var lastSettings = this.Settings.CompareUsbPipesDirty(settings);

            // The comparison above runs before this assignment, because after it the old settings
            // object can no longer be reached here.
            this.Settings = settings;

            // When CompareUsbPipesDirty reported true, the new settings keep UsbPipesDirty set.
            if (lastSettings)
            {
                this.Settings.UsbPipesDirty = true;
            }

            if (double.TryParse(TelreroUSB.Instance.RevisionNumber,
                                NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out revision))
            {
                // This is a numeric comparison. "7.2" parses to 7.2, which is at least 7.16 and
                // takes the async path, while "7.1" takes the legacy path.
                if (revision >= 7.16)
                {
                    DefaultSettingsCommandAsync();
                }
                // Legacy mode does not use the worker queue.
                else
                {
                    this.DefaultSettingsLegacyAsync();
                }
            }
        }
        #endregion

        #region ToggleLogCommand

        private bool CanExecuteToggleLogCommand(object args)
        {
            // Logging can be toggled only while a device is connected.
            return TelreroUSB.Instance.IsConnected;
        }

        private void ExecuteToggleLogCommand(object args)
        {
            this.LogData = !this.LogData;
            // Logs the device and the new logging state, passed as connected (true).
            this.ShowTaskbarIconNotification(true);
        }

        #endregion

        #region ToggleThicknessCommand

        private bool CanExecuteToggleThicknessCommand(object args)
        {
            // Like Maximize, the thickness toggle is blocked while the serial input box is
            // showing.
            return !this.InputSerialShowing;
        }

        private void ExecuteToggleThicknessCommand(object args)
        {
            // The new value reaches the drawing surface only through whatever the ThicknessEnabled
            // property does on set.
            this.ThicknessEnabled = !this.ThicknessEnabled;
        }
        #endregion

        #region ToggleStylusCommand

        private void ExecuteToggleStylusCommand(object args)
        {
            // Flips the stylus option on this view model.
            this.StylusEnabled = !this.StylusEnabled;
        }

        #endregion

        #region UninstallDeviceCommand

        /// <summary>
        /// Removes all customized USB Descriptors from the all devices.
        /// MTDiagnostic will see these as standard devices and treat them as such
        /// </summary>
        /// <param name="args"></param>
        private void ExecuteUninstallDevicesCommand(object args)
        {
            // The user is told only on failure; a successful call shows nothing.
            if (!TelreroUSB.Instance.UninstallDevices())
            {
                this.InfoPopupMessage = "USB rescan was unsuccessful.";
                this.uiVisualizerService.ShowDialog("InformationPopup", this);
            }
        }
        #endregion

        #region SavedFileSettingsCommand

        /// <summary>
        /// Saves the current settings to an XML file the user picks. The root Device element
        /// carries the product and revision, and each further group of elements is written only
        /// when the firmware revision reaches that group's threshold. A missing device, an
        /// unparsable revision or any exception during the dialog or the write ends in an
        /// information popup, while a cancelled dialog writes nothing.
        /// </summary>
        private void ExecuteSaveFileSettingsCommand(object args)
        {
            double revision;
            string displayString;

            if (!TelreroUSB.Instance.IsConnected)
            {
                this.InfoPopupMessage = "Device not found: \nConnect ShadowSense device";
                this.uiVisualizerService.ShowDialog("InformationPopup", this);

                return;
            }

            // This is the fallback value if TryParse fails. The else branch at the end then
            // reports the error.
            revision = 0.0;

            if (double.TryParse(TelreroUSB.Instance.RevisionNumber,
                                NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out revision))
            {
                // With no save file service, the method does nothing and shows no message.
                if (this.saveFileService != null)
                {
                    try
                    {
                        // The first save starts in C:\, and later saves start in the folder of the
                        // previous save.
                        if (string.IsNullOrEmpty(this.lastSaveSettingsDirectory))
                        {
                            this.saveFileService.InitialDirectory = "C:\\";
                        }
                        else
                        {
                            this.saveFileService.InitialDirectory = this.lastSaveSettingsDirectory;
                        }

                        this.saveFileService.Filter = "XML files (*.xml)|*.xml";
                        // For example, a MediaName of "Panel" suggests "Panel_config.xml".
                        this.saveFileService.FileName = string.Format("{0}_config.xml", TelreroUSB.Instance.MediaName);

                        var result = this.saveFileService.ShowDialog(null);
                        // ShowDialog returns a nullable bool. Only true, meaning the user
                        // confirmed, goes on to write the file.
                        if (result != null && result == true)
                        {
                            FileInfo fileInfo = new FileInfo(this.saveFileService.FileName);
                            // Remembered for the next save. This runs before the write, so the
                            // folder is kept even if the write then throws.
                            this.lastSaveSettingsDirectory = fileInfo.DirectoryName;
                            StringBuilder text = new StringBuilder();

                            // Create the XmlWriter object and write some content. 
                            XmlTextWriter xmlWriter = new XmlTextWriter(this.saveFileService.FileName, new UTF8Encoding(false));

                            xmlWriter.Formatting = Formatting.Indented;

                            // The writer was opened with UTF-8 without a byte order mark, and
                            // indented formatting puts each element on its own line.
                            xmlWriter.WriteStartDocument();
                            // The root element carries the device's product string and revision
                            // string as attributes, so the file records which firmware produced
                            // it.
                            xmlWriter.WriteStartElement("Device", "urn:mtdiagnostic_app");
                            xmlWriter.WriteAttributeString("Type", TelreroUSB.Instance.ProductString);
                            xmlWriter.WriteAttributeString("Revision", TelreroUSB.Instance.RevisionNumber);
                            // string.Format with "{0}" writes enum values by name. CompilerOptions
                            // here and WaterRejectMode further down are cast first, so they appear
                            // as numbers.
                            xmlWriter.WriteElementString("LEDOrientation", string.Format("{0}", this.Settings.LEDOrientation));
                            xmlWriter.WriteElementString("UseLEDRangeValues", string.Format("{0}", this.Settings.UseLEDRangeValues));
                            xmlWriter.WriteElementString("VisibilityUsage", string.Format("{0}", this.Settings.VisibilityUsage));
                            xmlWriter.WriteElementString("CompilerOptions", string.Format("{0}", (int)this.Settings.CompilerOptions));
                            xmlWriter.WriteElementString("UsbBootDelay", string.Format("{0}", this.Settings.UsbBootDelay));
                            xmlWriter.WriteElementString("NewTouchDelay", string.Format("{0}", this.Settings.NewTouchDelay));
                            xmlWriter.WriteElementString("SeparationThreshold", string.Format("{0}", this.Settings.SeparationThreshold));
                            xmlWriter.WriteElementString("MaximumShadow", string.Format("{0}", this.Settings.MaximumShadow));
                            xmlWriter.WriteElementString("MinimumShadow", string.Format("{0}", this.Settings.MinimumShadow));
                            xmlWriter.WriteElementString("FilterSize", string.Format("{0}", this.Settings.FilterSize));
                            xmlWriter.WriteElementString("FilterDepth", string.Format("{0}", this.Settings.FilterDepth));
                            xmlWriter.WriteElementString("CalibrationPeriod", string.Format("{0}", this.Settings.CalibrationPeriod));
                            xmlWriter.WriteElementString("RecoverySpeed", string.Format("{0}", this.Settings.RecoverySpeed));
                            xmlWriter.WriteElementString("VersionNumber", string.Format("{0}", this.Settings.VersionNumber));
                            xmlWriter.WriteElementString("TouchRejectMaxArea", string.Format("{0}", this.Settings.TouchRejectMaxArea));
                            xmlWriter.WriteElementString("TouchRejectMinArea", string.Format("{0}", this.Settings.TouchRejectMinArea));
                            xmlWriter.WriteElementString("TouchRejectEnable", string.Format("{0}", this.Settings.TouchRejectEnable));
                            xmlWriter.WriteElementString("IdleModeFrameTime", string.Format("{0}", this.Settings.IMFrameTime));
                            xmlWriter.WriteElementString("IdleModeBrightness", string.Format("{0}", this.Settings.IMBrightness));
                            xmlWriter.WriteElementString("IdleModeIdleTime", string.Format("{0}", this.Settings.IMIdleTime));
                            xmlWriter.WriteElementString("ActiveModeFrameTime", string.Format("{0}", this.Settings.AMFrameTime));
                            xmlWriter.WriteElementString("ActiveModeBrightness", string.Format("{0}", this.Settings.AMBrightness));
                            // Each block is gated by the firmware revision. For example, revision
                            // 7.45 writes the 4.2, 7.2, 5.3, 7.0, 7.41 and 7.43 blocks and skips
                            // the 9.94, 10.33 and 7.51 blocks. Element order follows the order of
                            // the code, not the order of the revisions.
                            if (revision >= 4.2)
                            {
                                xmlWriter.WriteElementString("TouchConfidence", string.Format("{0}", this.Settings.TouchConfidence));
                                xmlWriter.WriteElementString("TopMask", string.Format("{0}", this.Settings.TopMask));
                                xmlWriter.WriteElementString("LeftMask", string.Format("{0}", this.Settings.LeftMask));
                                xmlWriter.WriteElementString("RightMask", string.Format("{0}", this.Settings.RightMask));
                                xmlWriter.WriteElementString("BottomMask", string.Format("{0}", this.Settings.BottomMask));
                            }
                            // The region values are read from this view model's RegionEnabled and
                            // RegionMask properties, not from Settings. ExecuteTLGripUpCommand and
                            // ExecuteResetRegionsMaskCommand are what set them.
                            if (revision >= 7.2)
                            {
                                xmlWriter.WriteElementString("RegionEnabled1", string.Format("{0}", this.RegionEnabled1));
                                xmlWriter.WriteElementString("RegionMaskTop1", string.Format("{0}", this.RegionMaskTop1));
                                xmlWriter.WriteElementString("RegionMaskLeft1", string.Format("{0}", this.RegionMaskLeft1));
                                xmlWriter.WriteElementString("RegionMaskRight1", string.Format("{0}", this.RegionMaskRight1));
                                xmlWriter.WriteElementString("RegionMaskBottom1", string.Format("{0}", this.RegionMaskBottom1));
                                xmlWriter.WriteElementString("RegionEnabled2", string.Format("{0}", this.RegionEnabled2));
                                xmlWriter.WriteElementString("RegionMaskTop2", string.Format("{0}", this.RegionMaskTop2));
                                xmlWriter.WriteElementString("RegionMaskLeft2", string.Format("{0}", this.RegionMaskLeft2));
                                xmlWriter.WriteElementString("RegionMaskRight2", string.Format("{0}", this.RegionMaskRight2));
                                xmlWriter.WriteElementString("RegionMaskBottom2", string.Format("{0}", this.RegionMaskBottom2));
                                xmlWriter.WriteElementString("RegionEnabled3", string.Format("{0}", this.RegionEnabled3));
                                xmlWriter.WriteElementString("RegionMaskTop3", string.Format("{0}", this.RegionMaskTop3));
                                xmlWriter.WriteElementString("RegionMaskLeft3", string.Format("{0}", this.RegionMaskLeft3));
                                xmlWriter.WriteElementString("RegionMaskRight3", string.Format("{0}", this.RegionMaskRight3));
                                xmlWriter.WriteElementString("RegionMaskBottom3", string.Format("{0}", this.RegionMaskBottom3));
                                xmlWriter.WriteElementString("RegionEnabled4", string.Format("{0}", this.RegionEnabled4));
                                xmlWriter.WriteElementString("RegionMaskTop4", string.Format("{0}", this.RegionMaskTop4));
                                xmlWriter.WriteElementString("RegionMaskLeft4", string.Format("{0}", this.RegionMaskLeft4));
                                xmlWriter.WriteElementString("RegionMaskRight4", string.Format("{0}", this.RegionMaskRight4));
                                xmlWriter.WriteElementString("RegionMaskBottom4", string.Format("{0}", this.RegionMaskBottom4));
                            }
                            if (revision >= 5.3)
                            {
                                xmlWriter.WriteElementString("TouchWindowsEnableData", string.Format("{0}", this.Settings.TouchWindowsEnableData));
                                xmlWriter.WriteElementString("TouchWindowsEnablePipe", string.Format("{0}", this.Settings.TouchWindowsEnablePipe));
                                xmlWriter.WriteElementString("TouchTelreroEnableData", string.Format("{0}", this.Settings.TouchTelreroEnableData));
                                xmlWriter.WriteElementString("TouchTelreroEnablePipe", string.Format("{0}", this.Settings.TouchTelreroEnablePipe));
                                xmlWriter.WriteElementString("MouseEnableData", string.Format("{0}", this.Settings.MouseEnableData));
                                xmlWriter.WriteElementString("MouseEnablePipe", string.Format("{0}", this.Settings.MouseEnablePipe));
                                xmlWriter.WriteElementString("MouseRightClickEnable", string.Format("{0}", this.Settings.MouseRightClickEnable));
                                xmlWriter.WriteElementString("MouseRightClickSensitivity", string.Format("{0}", this.Settings.MouseRightClickSensitivity));
                                xmlWriter.WriteElementString("MouseDeadBand", string.Format("{0}", this.Settings.MouseDeadBand));
                                xmlWriter.WriteElementString("MouseMode", string.Format("{0}", this.Settings.MouseMode));
                                xmlWriter.WriteElementString("MouseMoveTrackMode", string.Format("{0}", this.Settings.MouseMoveTrackMode));
                                xmlWriter.WriteElementString("SelectedTouchTransformMode", string.Format("{0}", this.Settings.SelectedTouchTransformMode));
                                xmlWriter.WriteElementString("TouchMacTransformEnable", string.Format("{0}", this.Settings.TouchMacTransformEnable));
                                xmlWriter.WriteElementString("ScreenRotation", string.Format("{0}", this.Settings.ScreenRotation));
                                xmlWriter.WriteElementString("TouchTransformM11", string.Format("{0}", this.Settings.M11));
                                xmlWriter.WriteElementString("TouchTransformM12", string.Format("{0}", this.Settings.M12));
                                xmlWriter.WriteElementString("TouchTransformM13", string.Format("{0}", this.Settings.M13));
                                xmlWriter.WriteElementString("TouchTransformM21", string.Format("{0}", this.Settings.M21));
                                xmlWriter.WriteElementString("TouchTransformM22", string.Format("{0}", this.Settings.M22));
                                xmlWriter.WriteElementString("TouchTransformM23", string.Format("{0}", this.Settings.M23));
                                xmlWriter.WriteElementString("TouchTransformM31", string.Format("{0}", this.Settings.M31));
                                xmlWriter.WriteElementString("TouchTransformM32", string.Format("{0}", this.Settings.M32));
                                xmlWriter.WriteElementString("TouchTransformM33", string.Format("{0}", this.Settings.M33));
                                xmlWriter.WriteElementString("TouchPositionGainX", string.Format("{0}", this.Settings.TouchPositionGainX));
                                xmlWriter.WriteElementString("TouchPositionGainY", string.Format("{0}", this.Settings.TouchPositionGainY));
                                xmlWriter.WriteElementString("TouchPositionOffsetX", string.Format("{0}", this.Settings.TouchPositionOffsetX));
                                xmlWriter.WriteElementString("TouchPositionOffsetY", string.Format("{0}", this.Settings.TouchPositionOffsetY));
                                xmlWriter.WriteElementString("ScreenWidth", string.Format("{0}", this.Settings.ScreenWidth));
                                xmlWriter.WriteElementString("ScreenHeight", string.Format("{0}", this.Settings.ScreenHeight));
                            }
                            if (revision >= 7.0)
                            {
                                xmlWriter.WriteElementString("StylusEnabled", string.Format("{0}", this.Settings.StylusEnabled));
                                xmlWriter.WriteElementString("StylusMaxArea", string.Format("{0}", this.Settings.StylusMaxArea));
                                xmlWriter.WriteElementString("StylusMinArea", string.Format("{0}", this.Settings.StylusMinArea));
                                xmlWriter.WriteElementString("EraserEnabled", string.Format("{0}", this.Settings.EraserEnabled));
                                xmlWriter.WriteElementString("EraserMaxArea", string.Format("{0}", this.Settings.EraserMaxArea));
                                xmlWriter.WriteElementString("EraserMinArea", string.Format("{0}", this.Settings.EraserMinArea));
                            }
                            if (revision >= 7.41)
                            {
                                xmlWriter.WriteElementString("StylusShadowMaxArea", string.Format("{0}", this.Settings.StylusShadowMaxArea));
                                xmlWriter.WriteElementString("StylusShadowMinArea", string.Format("{0}", this.Settings.StylusShadowMinArea));
                                xmlWriter.WriteElementString("EraserShadowMaxArea", string.Format("{0}", this.Settings.EraserShadowMaxArea));
                                xmlWriter.WriteElementString("EraserShadowMinArea", string.Format("{0}", this.Settings.EraserShadowMinArea));
                            }
                            if (revision >= 7.43)
                            {
                                xmlWriter.WriteElementString("StylusPalmRejectionRadius", string.Format("{0}", this.Settings.StylusPalmRejectionRadius));
                            }
                            // Revisions below 9.94 get no IRFrequency element.
                            if (revision >= 9.94)
                            {
                                xmlWriter.WriteElementString("IRFrequency", string.Format("{0}", this.Settings.IRFrequency));
                            }
                            // This block comes before the 7.51 block, so on firmware that
                            // qualifies for both, these two elements come before the water
                            // elements in the file.
                            if (revision >= 10.33)
                            {
                                xmlWriter.WriteElementString("StylusUpThreshold", string.Format("{0}", this.Settings.StylusUpThreshold));
                                xmlWriter.WriteElementString("HoverThreshold", string.Format("{0}", this.Settings.HoverThreshold));
                            }
                            if (revision >= 7.51)
                            {
                                xmlWriter.WriteElementString("WaterRejectMode", string.Format("{0}", (byte)this.Settings.WaterRejectMode));
                                xmlWriter.WriteElementString("WaterRejectAmount", string.Format("{0}", this.Settings.WaterRejectAmount));
                                xmlWriter.WriteElementString("WaterShadowMaxArea", string.Format("{0}", this.Settings.WaterShadowMaxArea));
                                xmlWriter.WriteElementString("WaterShadowMinArea", string.Format("{0}", this.Settings.WaterShadowMinArea));
                            }
                            // Ends the Device element and the document, then closes the writer,
                            // which flushes the file to disk.
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndDocument();
                            xmlWriter.Close();
                        }
                    }
                    catch
                    {
                        // Every exception, from the dialog, the file or the writer, ends up here.
                        // The popup shows a fixed message without details.
                        this.InfoPopupMessage = "Error saving XML file";
                        this.uiVisualizerService.ShowDialog("InformationPopup", this);
                    }
                }
            }
            else
            {
                // This is reached when the revision string does not parse. No dialog is shown and
                // no file is written.
                this.InfoPopupMessage = "Error saving XML file";
                this.uiVisualizerService.ShowDialog("InformationPopup", this);
            }
        }

        #endregion

        #region LoadFileSettingsCommand

        /// <summary>
        /// Load an xml file and process it's contents
        /// </summary>
        /// <param name="args"></param>
        private void ExecuteLoadFileSettingsCommand(object args)
        {
            // Loads settings from an XML file the user picks into the current Settings, then
            // applies the current profile's section when the file has one. With no open file
            // service, nothing happens.
            if (this.openFileService != null)
            {
                try
                {
                    // Look up the location of the executeable
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // This is the folder name from the application's configuration, under the
                    // executable's folder.
                    string relativePath = ConfigurationManager.AppSettings.Get("MediaFolder");

                    if (string.IsNullOrEmpty(this.lastLoadSettingsDirectory))
                    {
                        // For example, an executable in C:\App with MediaFolder "Media" starts in
                        // C:\App\Media. If the setting is missing, the null concatenates as empty,
                        // giving C:\App\.
                        this.openFileService.InitialDirectory = path + string.Format(@"\") + relativePath;
                    }
                    else
                    {
                        this.openFileService.InitialDirectory = this.lastLoadSettingsDirectory;
                    }
                    // Clearing the name keeps the dialog from proposing the previously chosen
                    // file.
                    this.openFileService.FileName = "";
                    // Unlike save, any file type may be picked here. A file that is not XML fails
                    // in Load and is reported by the catch below.
                    this.openFileService.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";

                    var result = this.openFileService.ShowDialog(null);
                    if (result != null && result == true)
                    {
                        // Open XmlReader with the file data
                        FileInfo fileInfo = new FileInfo(this.openFileService.FileName);
                        // The folder is remembered before parsing, so it is kept even when the
                        // file then fails to load.
                        this.lastLoadSettingsDirectory = fileInfo.DirectoryName;

                        // Creating the reader can itself throw, for example when the file is
                        // locked. That is also reported by the outer catch.
                        XmlReader xmlReader = XmlReader.Create(fileInfo.FullName);

                        // Create an XmlDocument 
                        XmlDocument itemconfigDoc = new XmlDocument();
                        XmlNode deviceNode = null;

                        // Reads the configuration data for each item in the collection
                        // and reads the items state name configuration.
                        try
                        {
                            // Load reads the whole file into memory, which is why the reader can
                            // be closed as soon as it returns.
                            itemconfigDoc.Load(xmlReader);
                        }
                        finally
                        {
                            // The reader is closed right after loading, or when loading fails. The
                            // document keeps its own copy of the nodes.
                            xmlReader.Close();
                        }
                        // The root element is passed on whole. LoadSettingsXmlNode returns the
                        // node used for the profile lookup, or null when there is none.
                        XmlElement elementRoot = itemconfigDoc.DocumentElement;

                        // Load the base settings from the file selected by the user.  
                        deviceNode = XMLConfigReader.Instance.LoadSettingsXmlNode(this.Settings, elementRoot);

                        // Update the profile based on the default selected profile.
                        if (deviceNode != null)
                        {
                            // Update the configured profile from the xml data
                            XMLConfigReader.Instance.ApplyProfileToSettings(this.Settings, deviceNode, SettingsModel.CurrentProfile);
                        }

                        // Note these settings will come from the XML file and therefore 
                        // won't be automatically updated. 
                        this.Settings.UpdateTransformScreen();
                        // The rotation enum, cast to a byte, is used as an index into
                        // ScreenRotationList, so that list must follow the enum's order. For
                        // example, a value of 2 selects the third entry.
                        this.CurrentScreenRotation = this.ScreenRotationList[(byte)this.Settings.ScreenRotation];
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors, file errors and errors from the configuration reader are all
                    // logged with their message and shown as one fixed popup text.
                    logger.Error("Error Loading XML file" + ex.Message);
                    this.InfoPopupMessage = "Error loading XML file";
                    this.uiVisualizerService.ShowDialog("InformationPopup", this);
                }
            }
        }
        #endregion

        #region SaveSettingsCommand

        /// <summary>
        /// Logic to allow the save settings command
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool CanExecuteSaveSettingsCommand(object args)
        {
            // Saving is blocked while USB traffic or the worker is busy, and while the device is
            // in Sleep power mode.
            return !this.usbBusy && this.PowerState != DevicePowerMode.Sleep && !this.workerBusy;
        }

        /// <summary>
        /// Get the total number of settings based on the revision number
        /// </summary>
        /// <param name="rev">revision number from the TelreroUSB class</param>
        /// <returns>integer total based on the package mod number</returns>
        private byte GetTotalSettings(double rev)
        {
            // The thresholds are checked from the highest down, and the first one met decides. For
            // example, 7.45 fails 10.40 and 7.51 but meets 7.41, so it returns 9. Revision 10.33
            // returns 10, and anything below 7.16 returns 6.
            if (rev >= 10.40)
            {
                return 11;
            }

            if (rev >= 7.51)
            {
                return 10;
            }

            if (rev >= 7.41)
            {
                return 9;
            }

            if (rev >= 7.2)
            {
                return 8;
            }

            if (rev >= 7.16)
            {
                return 7;
            }

            return 6;
        }

        private void ExecuteSaveSettingsCommand(object args)
        {
            // args is passed through unchanged. Callers in this file pass a status text, such as
            // the profile message or "Device Settings Loaded", or null from the auto-save timer.
            OnSaveSettingsViewMessage(args);
        }
               
        #endregion


        #region Commands wired in the constructor

        /// <summary>
        /// These commands are bound from the view. The private setters mean only this class assigns
        /// them.
        /// </summary>
        public SimpleCommand<object, EventToCommandArgs> MouseDownCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> WizardPopupHideCommand { get; private set; }
        public SimpleCommand<object, object> AdvancedChangePageCommand { get; private set; }

        /// <summary>
        /// Reads the settings from the device. Revision 7.16 or higher uses the LoadSettings task
        /// followed by LoadSettingsCompleted, and anything else, including a revision that does not
        /// parse, uses the legacy loader. Nothing happens while disconnected.
        /// </summary>
        private void ExecuteLoadSettingsCommand(object args)
        {
            double revision;
            if (!TelreroUSB.Instance.IsConnected)
            {
                return;
            }
            if (double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out revision) && revision >= 7.16)
            {
                // ContinueWith runs LoadSettingsCompleted after the task ends. This method does
                // not wait for it.
                LoadSettings().ContinueWith(LoadSettingsCompleted);
                return;
            }
            LoadSettingsLegacyAsync();
        }

        /// <summary>
        /// Sets the power mode given as the parameter (a DevicePowerMode or its name), or else
        /// PowerState, with the SetPowerMode report: byte 0 the report id, byte 1 the mode.
        /// </summary>
        private void ExecuteSetPowerCommand(object args)
        {
            // The current state is the fallback, so a parameter of any other type sends PowerState
            // again.
            DevicePowerMode mode = this.PowerState;
            if (args is DevicePowerMode)
            {
                // A boxed DevicePowerMode is used as is. A string is parsed only when
                // Enum.IsDefined finds it as an exact, case-sensitive name, such as "Sleep".
                mode = (DevicePowerMode)args;
            }
            else if (args is string && Enum.IsDefined(typeof(DevicePowerMode), args))
            {
                mode = (DevicePowerMode)Enum.Parse(typeof(DevicePowerMode), (string)args);
            }
            // The report length comes from the report id's GetLength. Only bytes 0 and 1 are
            // filled, and any remaining bytes stay zero.
            byte[] report = new byte[OutFeatureReport.SetPowerMode.GetLength()];
            report[0] = (byte)OutFeatureReport.SetPowerMode;
            report[1] = (byte)mode;
            // PowerState changes only when the device accepted the report, so a failed write
            // leaves the displayed state unchanged.
            if (TelreroUSB.Instance.SetPowerMode(report))
            {
                this.PowerState = mode;
            }
        }

        /// <summary>
        /// A click on the window closes the open settings panels.
        /// </summary>
        private void ExecuteMouseDownCommand(EventToCommandArgs args)
        {
            // A null command parameter matches no panel name, so every flyout closes.
            ExecuteEnableFlyoutCommand(new EventToCommandArgs(this, null, null, null));
        }

        /// <summary>
        /// When the wizard hides, its pages hand their values to the settings it was given in
        /// Advanced mode, so the settings views show them and a save writes them.
        /// </summary>
        private void ExecuteWizardPopupHideCommand(EventToCommandArgs args)
        {
            // Outside Advanced mode, the wizard's values are not passed on here.
            if (this.ConfigurationViewMode == ConfigurationViewMode.Advanced)
            {
                Mediator.Instance.NotifyColleagues<SettingsModel>("UpdateSettingsConfigurationDataMessage", this.Settings);
            }
        }

        /// <summary>
        /// Opens the panel named by the parameter (StylusPipe, Stylus, Mouse, ...) and closes the
        /// others; no name closes them all.
        /// </summary>
        private void ExecuteEnableFlyoutCommand(EventToCommandArgs args)
        {
            // Each flag is compared with the same name, so at most one flag is true. For example,
            // "Mouse" opens the mouse panel and sets the other ten to false, and a null or unknown
            // name closes all eleven.
            string name = args == null ? null : args.CommandParameter as string;
            StylusPipeIsOpen = name == "StylusPipe";
            StylusIsOpen = name == "Stylus";
            MouseIsOpen = name == "Mouse";
            ShadowIsOpen = name == "Shadow";
            DeadbandIsOpen = name == "Deadband";
            MotionFiltersIsOpen = name == "MotionFilters";
            NewTouchDelayIsOpen = name == "NewTouchDelay";
            USBBootDelayIsOpen = name == "USBBootDelay";
            OperatingSystemIsOpen = name == "OperatingSystem";
            MultiTouchIsOpen = name == "MultiTouch";
            ScreenOrientationIsOpen = name == "ScreenOrientation";
        }

        private void ExecutePrintCommand(object args)
        {
            // A Visual given as the parameter is printed; otherwise the whole view is.
            Visual visual = args as Visual ?? ViewAwareStatusService.View as Visual;
            PrintDialog printDialog = new PrintDialog();
            // Printing happens only when a visual was found and the user confirms the print
            // dialog.
            if (visual != null && printDialog.ShowDialog() == true)
            {
                printDialog.PrintVisual(visual, "Test Report");
            }
        }

        private bool CanExecuteAddCom1VirtualButton(object args)
        {
            // Port 1 accepts up to four buttons. Together with unique ids, this leaves a free id
            // from 0 to 3 for AddVirtualButton.
            return Com1VirtualButtons.Count < 4;
        }

        /// <summary>
        /// Port 2 holds two buttons as GPIO buttons and four as virtual buttons.
        /// </summary>
        private bool CanExecuteAddCom2VirtualButton(object args)
        {
            // For example, in GPIOButtons mode with two buttons, 2 < 2 is false and Add is
            // disabled. In any other mode, a third and a fourth button can be added.
            return Com2VirtualButtons.Count < (Settings.AuxPortFunction == AuxPortFunction.GPIOButtons ? 2 : 4);
        }

        private void ExecuteAddCom1VirtualButton(object args)
        {
            // Port 1 and port 2 share AddVirtualButton; only the target collection differs.
            AddVirtualButton(Com1VirtualButtons);
        }

        private void ExecuteAddCom2VirtualButton(object args)
        {
            AddVirtualButton(Com2VirtualButtons);
        }

        /// <summary>
        /// Adds a button with the lowest id from 0 to 3 not yet in use.
        /// </summary>
        private void AddVirtualButton(ObservableCollection<VirtualButtonViewModel> buttons)
        {
            // The first id from 0 to 3 that no button uses. For example, with ids {0, 2} already
            // taken, the new button gets 1.
            int id = Enumerable.Range(0, 4).FirstOrDefault(i => !buttons.Any(b => b.Id == i));
            buttons.Add(new VirtualButtonViewModel(id));
        }

        private void ExecuteRemoveCom1VirtualButton(object args)
        {
            // A parameter that is not a VirtualButtonViewModel becomes null, which removes the
            // last button instead.
            RemoveVirtualButton(Com1VirtualButtons, args as VirtualButtonViewModel);
        }

        private void ExecuteRemoveCom2VirtualButton(object args)
        {
            RemoveVirtualButton(Com2VirtualButtons, args as VirtualButtonViewModel);
        }

        /// <summary>
        /// Removes the given button, or the last one when none is given.
        /// </summary>
        private void RemoveVirtualButton(ObservableCollection<VirtualButtonViewModel> buttons, VirtualButtonViewModel button)
        {
            // With a null button and an empty collection, button stays null, and removing null
            // from the collection does nothing.
            if (button == null && buttons.Count > 0)
            {
                button = buttons[buttons.Count - 1];
            }
            buttons.Remove(button);
        }

        /// <summary>
        /// Port 2 took another function: buttons loaded for a function without buttons are
        /// dropped, so they are not sent with the next save.
        /// </summary>
        private void ExecuteAuxPortFunctionChanged(EventToCommandArgs args)
        {
            // When no function can be read from the arguments, the setting and the buttons are
            // left unchanged.
            AuxPortFunction? function = SelectedPortFunction(args);
            if (function.HasValue)
            {
                Settings.AuxPortFunction = function.Value;
                // Port 2 keeps its buttons for both button functions, VirtualButtons and
                // GPIOButtons, and clears them for any other function.
                if (function.Value != AuxPortFunction.VirtualButtons && function.Value != AuxPortFunction.GPIOButtons)
                {
                    Com2VirtualButtons.Clear();
                }
            }
        }

        private void ExecuteComPortFunctionChanged(EventToCommandArgs args)
        {
            AuxPortFunction? function = SelectedPortFunction(args);
            if (function.HasValue)
            {
                Settings.ComPortFunction = function.Value;
                // Port 1 keeps its buttons only for VirtualButtons. Any other function clears
                // them.
                if (function.Value != AuxPortFunction.VirtualButtons)
                {
                    Com1VirtualButtons.Clear();
                }
            }
        }

        /// <summary>
        /// The function chosen: the command parameter, or the item the selection change added.
        /// </summary>
        private static AuxPortFunction? SelectedPortFunction(EventToCommandArgs args)
        {
            if (args == null)
            {
                return null;
            }
            // An explicit AuxPortFunction parameter takes precedence over the selection event.
            if (args.CommandParameter is AuxPortFunction)
            {
                return (AuxPortFunction)args.CommandParameter;
            }
            SelectionChangedEventArgs selection = args.EventArgs as SelectionChangedEventArgs;
            // Only the first added item is read, and only when it is an AuxPortFunction. A
            // deselection with no added items returns null.
            if (selection != null && selection.AddedItems.Count > 0 && selection.AddedItems[0] is AuxPortFunction)
            {
                return (AuxPortFunction)selection.AddedItems[0];
            }
            return null;
        }

        /// <summary>
        /// Cancels the loads and saves in progress; the next connection makes a new token.
        /// </summary>
        private void ExecuteCancelTasksCommand(object args)
        {
            // Cancels the shared token source that the running loads and saves observe.
            this.tokenSource.Cancel();
        }

        /// <summary>
        /// Hides the Metro dialog stored under "CustomDialogTest" in the main window's resources,
        /// if there is one, and then clears InputSerialShowing.
        /// </summary>
        private async void ExecuteDialogAsyncCloseCommand(object args)
        {
            MainWindow window = ViewAwareStatusService.View as MainWindow;
            BaseMetroDialog dialog = window == null ? null : window.Resources["CustomDialogTest"] as BaseMetroDialog;
            if (dialog != null)
            {
                await window.HideMetroDialogAsync(dialog);
            }
            // This runs even when no dialog was found. Clearing the flag enables the Maximize and
            // Thickness commands again.
            this.InputSerialShowing = false;
        }

        /// <summary>
        /// Writes the touch calibration (transform mode, matrix, gains and offsets) to an XML file
        /// under the names the configuration files use.
        /// </summary>
        private void ExecuteExportCalibrationCommand(object args)
        {
            // Writes the touch calibration to a file the user picks: the transform mode, the Mac
            // transform flag, the rotation, the nine matrix values, and the gains and offsets. A
            // cancelled dialog writes nothing.
            saveFileService.Filter = "Calibration files (*.xml)|*.xml";
            saveFileService.FileName = "calibration.xml";
            if (saveFileService.ShowDialog(null) != true)
            {
                return;
            }
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            // The using block disposes the writer, which flushes and closes the file, including
            // when a write throws.
            using (XmlWriter xmlWriter = XmlWriter.Create(saveFileService.FileName, writerSettings))
            {
                xmlWriter.WriteStartElement("Calibration");
                // Enum and bool values are written by name. The numbers below use the invariant
                // culture, so the decimal point is "." on every system locale.
                xmlWriter.WriteElementString("SelectedTouchTransformMode", Settings.SelectedTouchTransformMode.ToString());
                xmlWriter.WriteElementString("TouchMacTransformEnable", Settings.TouchMacTransformEnable.ToString());
                xmlWriter.WriteElementString("ScreenRotation", Settings.ScreenRotation.ToString());
                // The element names are the same as in the full settings file that
                // ExecuteSaveFileSettingsCommand writes.
                xmlWriter.WriteElementString("TouchTransformM11", Settings.M11.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM12", Settings.M12.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM13", Settings.M13.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM21", Settings.M21.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM22", Settings.M22.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM23", Settings.M23.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM31", Settings.M31.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM32", Settings.M32.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchTransformM33", Settings.M33.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchPositionGainX", Settings.TouchPositionGainX.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchPositionGainY", Settings.TouchPositionGainY.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchPositionOffsetX", Settings.TouchPositionOffsetX.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("TouchPositionOffsetY", Settings.TouchPositionOffsetY.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads a file written by ExportCalibrationCommand into the settings and writes the
        /// transforms to the device.
        /// </summary>
        private async void ExecuteImportCalibrationCommand(object args)
        {
            // Reads a calibration file into Settings, refreshes the screen transform and awaits
            // ResetTransforms with a clone of the settings. A cancelled dialog changes nothing.
            openFileService.Filter = "Calibration files (*.xml)|*.xml";
            if (openFileService.ShowDialog(null) != true)
            {
                return;
            }
            XmlDocument document = new XmlDocument();
            // Load reads and parses the whole file here. A missing or malformed file throws from
            // this line.
            document.Load(openFileService.FileName);
            XMLConfigReader.Instance.LoadSettingsXmlNode(Settings, document.DocumentElement);
            Settings.UpdateTransformScreen();
            // ResetTransforms receives Settings.Clone() rather than Settings itself.
            await ResetTransforms(Settings.Clone());
        }

        private void ExecuteClearDrawControlCommand(object args)
        {
            // Before any drawing surface exists, this does nothing.
            if (this.drawControl != null)
            {
                this.drawControl.Clear();
            }
        }

        /// <summary>
        /// Shows or hides the stencil; the first stencil of the Templates folder is shown when none
        /// is chosen yet.
        /// </summary>
        private void ExecuteShowStencilPopupCommand(object args)
        {
            // The first stencil in stencilList is used only when none is chosen yet and the list
            // is not empty.
            if (this.CurrentStencil == null && this.stencilList.Count > 0)
            {
                this.CurrentStencil = this.stencilList[0];
            }
            // Toggles the stencil. It can turn on only when a stencil exists: with no stencils and
            // the stencil unchecked, it stays false.
            this.StencilIsChecked = !this.StencilIsChecked && this.CurrentStencil != null;
        }

        private void ExecuteTouchWindowsEnableDataToggleCommand(object args)
        {
            // These toggles each flip a single Settings flag. They write nothing to the device; a
            // later save carries the change.
            Settings.TouchWindowsEnableData = !Settings.TouchWindowsEnableData;
        }

        private void ExecuteTouchWindowsEnablePipeToggleCommand(object args)
        {
            Settings.TouchWindowsEnablePipe = !Settings.TouchWindowsEnablePipe;
        }

        private void ExecuteTouchTelreroEnableDataToggleCommand(object args)
        {
            Settings.TouchTelreroEnableData = !Settings.TouchTelreroEnableData;
        }

        private void ExecuteTouchTelreroEnablePipeToggleCommand(object args)
        {
            Settings.TouchTelreroEnablePipe = !Settings.TouchTelreroEnablePipe;
        }

        private void ExecuteMouseEnableDataToggleCommand(object args)
        {
            Settings.MouseEnableData = !Settings.MouseEnableData;
        }

        private void ExecuteMouseEnablePipeToggleCommand(object args)
        {
            Settings.MouseEnablePipe = !Settings.MouseEnablePipe;
        }

        private void ExecuteMouseRightClickToggleCommand(object args)
        {
            Settings.MouseRightClickEnable = !Settings.MouseRightClickEnable;
        }

        private void ExecuteTouchMacTransformEnableToggleCommand(object args)
        {
            Settings.TouchMacTransformEnable = !Settings.TouchMacTransformEnable;
        }

        /// <summary>
        /// Back to the identity transform with unit gain and no offset, written to the device.
        /// </summary>
        private void ExecuteResetTouchTransformCommand(object args)
        {
            // The settings are reset first, so ResetTransformMatrix works from the identity
            // values.
            ResetTouchTransformSettings();
            ResetTransformMatrix();
        }

        /// <summary>
        /// The identity transform with unit gain and no offset, in the settings.
        /// </summary>
        private void ResetTouchTransformSettings()
        {
            // The diagonal is set to 1 and every other entry to 0, which gives the identity
            // matrix.
            Settings.M11 = Settings.M22 = Settings.M33 = 1;
            Settings.M12 = Settings.M13 = Settings.M21 = Settings.M23 = Settings.M31 = Settings.M32 = 0;
            Settings.TouchPositionGainX = Settings.TouchPositionGainY = 1;
            Settings.TouchPositionOffsetX = Settings.TouchPositionOffsetY = 0;
            // Called after all the fields are set, so the screen transform is rebuilt from the
            // complete identity values.
            Settings.UpdateTransformScreen();
        }

        /// <summary>
        /// The touches are read through no transform, as the wizard's calibration page does it:
        /// the settings and the device take the identity before the calibration starts.
        /// </summary>
        private void ExecuteCalibrateTouchesCommand(object args)
        {
            // The settings go to the identity first, so the clone handed over below carries it.
            // ResetTransformMatrixAsync is started without being awaited.
            ResetTouchTransformSettings();
            ResetTransformMatrixAsync(Settings.Clone());
        }

        private void ExecuteCalibrateStylusCommand(object args)
        {
            // Stylus calibration is handled by OnResetStylusCommand, which receives the same
            // parameter.
            OnResetStylusCommand(args);
        }

        private void ExecuteResetRegionsMaskCommand(object args)
        {
            // All four regions are disabled and every mask is set to 0. The region rectangles are
            // not touched.
            RegionEnabled1 = RegionEnabled2 = RegionEnabled3 = RegionEnabled4 = false;
            RegionMaskTop1 = RegionMaskBottom1 = RegionMaskLeft1 = RegionMaskRight1 = 0;
            RegionMaskTop2 = RegionMaskBottom2 = RegionMaskLeft2 = RegionMaskRight2 = 0;
            RegionMaskTop3 = RegionMaskBottom3 = RegionMaskLeft3 = RegionMaskRight3 = 0;
            RegionMaskTop4 = RegionMaskBottom4 = RegionMaskLeft4 = RegionMaskRight4 = 0;
        }

        private void ExecuteInputSerialCommand(object args)
        {
            // The serial number is entered through DisplayInputSerialBox.
            DisplayInputSerialBox();
        }

        /// <summary>
        /// Asks for a name in a Metro input dialog on the main window. A null answer, as when the
        /// dialog is cancelled, leaves CMName unchanged.
        /// </summary>
        private async void ExecuteInputCMNameCommand(object args)
        {
            MainWindow window = ViewAwareStatusService.View as MainWindow;
            if (window == null)
            {
                return;
            }
            string name = await window.ShowInputAsync("Name", "Enter the name in the box.", null);
            if (name != null)
            {
                CMName = name;
            }
        }

        private void ExecuteLEDViewFiredCommand(EventToCommandArgs args)
        {
            // Forwards the event's command parameter, or null when the event arguments are
            // missing, to the LED data command.
            ShowLedDataCommand.Execute(args == null ? null : args.CommandParameter);
        }

        /// <summary>
        /// The grips of the region rectangles: the parameter is the region (1 to 4), the event a
        /// drag of the grip, which moves the rectangle inside the screen rectangle.
        /// </summary>
        private void ExecuteTLGripMovedCommand(EventToCommandArgs args)
        {
            // Only drag deltas move a rectangle. Other event types, and null arguments, are
            // ignored.
            DragDeltaEventArgs drag = args == null ? null : args.EventArgs as DragDeltaEventArgs;
            if (drag == null)
            {
                return;
            }
            // Moves the top-left corner of the region named by the parameter. For example, Left
            // 100 with a HorizontalChange of 5 becomes 105. Width and height stay the same, and
            // any value other than 1 to 4 changes nothing.
            switch (Convert.ToInt32(args.CommandParameter))
            {
                case 1:
                    RegionRectLeft1 += drag.HorizontalChange;
                    RegionRectTop1 += drag.VerticalChange;
                    break;
                case 2:
                    RegionRectLeft2 += drag.HorizontalChange;
                    RegionRectTop2 += drag.VerticalChange;
                    break;
                case 3:
                    RegionRectLeft3 += drag.HorizontalChange;
                    RegionRectTop3 += drag.VerticalChange;
                    break;
                case 4:
                    RegionRectLeft4 += drag.HorizontalChange;
                    RegionRectTop4 += drag.VerticalChange;
                    break;
            }
        }

        private void ExecuteTLGripDownCommand(EventToCommandArgs args)
        {
            // Pressing the grip uses the same movement code, so it also moves the rectangle only
            // when a drag delta arrives.
            ExecuteTLGripMovedCommand(args);
        }

        /// <summary>
        /// When a grip is let go, the region's masks take the rectangle's edges as percentages of
        /// the screen rectangle.
        /// </summary>
        private void ExecuteTLGripUpCommand(EventToCommandArgs args)
        {
            // The final delta is applied before the masks are computed, so the masks describe
            // where the rectangle was dropped.
            ExecuteTLGripMovedCommand(args);
            // These are the screen rectangle's width and height in the same units as the region
            // rectangles. Every mask is that region's distance from a screen edge, as a percentage
            // of this size.
            double w = regionsScreenRectRight - regionsScreenRectLeft;
            double h = regionsScreenRectBottom - regionsScreenRectTop;
            switch (args == null ? 0 : Convert.ToInt32(args.CommandParameter))
            {
                // Example: screen from 0 to 400 wide and 0 to 300 high, region at left 100, top
                // 60, width 200, height 150. Top is 60*100/300 = 20, Left is 100*100/400 = 25,
                // Bottom is (300-60-150)*100/300 = 30, and Right is (400-100-200)*100/400 = 25.
                case 1:
                    RegionMaskTop1 = (RegionRectTop1 - regionsScreenRectTop) * 100 / h;
                    RegionMaskLeft1 = (RegionRectLeft1 - regionsScreenRectLeft) * 100 / w;
                    RegionMaskBottom1 = (regionsScreenRectBottom - RegionRectTop1 - RegionRectHeight1) * 100 / h;
                    RegionMaskRight1 = (regionsScreenRectRight - RegionRectLeft1 - RegionRectWidth1) * 100 / w;
                    break;
                case 2:
                    RegionMaskTop2 = (RegionRectTop2 - regionsScreenRectTop) * 100 / h;
                    RegionMaskLeft2 = (RegionRectLeft2 - regionsScreenRectLeft) * 100 / w;
                    RegionMaskBottom2 = (regionsScreenRectBottom - RegionRectTop2 - RegionRectHeight2) * 100 / h;
                    RegionMaskRight2 = (regionsScreenRectRight - RegionRectLeft2 - RegionRectWidth2) * 100 / w;
                    break;
                case 3:
                    RegionMaskTop3 = (RegionRectTop3 - regionsScreenRectTop) * 100 / h;
                    RegionMaskLeft3 = (RegionRectLeft3 - regionsScreenRectLeft) * 100 / w;
                    RegionMaskBottom3 = (regionsScreenRectBottom - RegionRectTop3 - RegionRectHeight3) * 100 / h;
                    RegionMaskRight3 = (regionsScreenRectRight - RegionRectLeft3 - RegionRectWidth3) * 100 / w;
                    break;
                case 4:
                    RegionMaskTop4 = (RegionRectTop4 - regionsScreenRectTop) * 100 / h;
                    RegionMaskLeft4 = (RegionRectLeft4 - regionsScreenRectLeft) * 100 / w;
                    RegionMaskBottom4 = (regionsScreenRectBottom - RegionRectTop4 - RegionRectHeight4) * 100 / h;
                    RegionMaskRight4 = (regionsScreenRectRight - RegionRectLeft4 - RegionRectWidth4) * 100 / w;
                    break;
            }
        }

        /// <summary>
        /// Shows the settings tab given as the parameter (a WorkspaceData of Views).
        /// </summary>
        private void ExecuteAdvancedChangePageCommand(object args)
        {
            // Only pages already in Views are accepted. CurrentPage then holds that page's index
            // in Views.
            WorkspaceData page = args as WorkspaceData;
            if (page != null && this.Views.Contains(page))
            {
                CurrentWorkSpace = page;
                CurrentPage = this.Views.IndexOf(page);
            }
        }

        private void ExecuteCloseSaveSettingsCommand(object args)
        {
            // Auto-save is switched off before the popup closes.
            AutoSaveSettings = false;
            CloseActivePopUpCommand.Execute(true);
        }

        private void OnAutoSaveTimerTick(object sender, EventArgs e)
        {
            // A tick that arrives while USB is busy counts as an error and skips the save. The
            // next tick tries again.
            if (this.usbBusy)
            {
                SaveSettingsErrors++;
                return;
            }
            SaveSettingsCount++;
            // The save runs with a null message, the same as a save started without text.
            ExecuteSaveSettingsCommand(null);
        }

        private void ExecuteTaskbarIconClosePopupCommand(object args)
        {
            // Passes true to the close command, the same value ExecuteCloseSaveSettingsCommand
            // uses.
            CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// Lays the chosen profile of the device's configuration file over the current settings,
        /// as Load from file does, and saves them to the device.
        /// </summary>
        private void ExecuteTaskbarIconProfileSelectedCommand(object args)
        {
            // The profile name comes as a string parameter. Without one, or without a device,
            // nothing changes.
            string profile = args as string;
            if (profile == null || !TelreroUSB.Instance.IsConnected)
            {
                return;
            }
            // CurrentProfile is static and is set before the file is read, so the file reader
            // picks this profile.
            SettingsModel.CurrentProfile = profile;
            // The configuration file is looked up by the device's media name and its major and
            // minor revision. The new settings are built on a clone of the current ones.
            SettingsModel fileSettings = XMLConfigReader.Instance.CreateSettingsFromFile(
                XMLConfigReader.Instance.GetConfigurationFile(TelreroUSB.Instance.MediaName, TelreroUSB.Instance.MajorRevision, TelreroUSB.Instance.MinorRevision), this.Settings.Clone());
            // When no settings come back, Settings stays as it was and nothing is saved.
            if (fileSettings != null)
            {
                this.Settings = fileSettings;
                // The profile name goes into the save's status text, for example "Office Profile
                // settings applied".
                ExecuteSaveSettingsCommand(String.Format("{0} Profile settings applied", profile));
            }
        }

        /// <summary>
        /// Sends the device the shape detection request with the parameter; the shapes come back
        /// through ShapeMoveEvent and ShapeUpEvent.
        /// </summary>
        private void ExecuteGetShape(EventToCommandArgs args)
        {
            // The shape detection request is the report id in byte 0 and the parameter in byte 1.
            // For example, a parameter of "3" sends 3, and null sends 0.
            byte[] report = new byte[OutFeatureReport.ShapeDetect.GetLength()];
            report[0] = (byte)OutFeatureReport.ShapeDetect;
            // Convert.ToByte throws for values outside 0 to 255 or for text that is not a number.
            report[1] = args == null ? (byte)0 : Convert.ToByte(args.CommandParameter ?? 0);
            // The report is built every time, but it is written only while a device is connected.
            if (TelreroUSB.Instance.IsConnected)
            {
                TelreroUSB.Instance.WriteFeatureReport(report);
            }
        }

        /// <summary>
        /// Hands the draw options to the drawing surface, when there is one.
        /// </summary>
        private void AlertDrawControl(bool thickness, bool stylus, DrawColorMode colorMode, DrawMode mode)
        {
            // Before any drawing surface exists, the options are not stored here.
            if (this.drawControl != null)
            {
                this.drawControl.ThicknessEnabled = thickness;
                this.drawControl.StylusEnabled = stylus;
                this.drawControl.DrawColorMode = colorMode;
                this.drawControl.DrawMode = mode;
            }
        }

        private void LoadStencil(Stencil stencil)
        {
            // The URI is the plain concatenation of path and name, so FilePath must end with a
            // separator. For example, "C:\Templates\" and "grid.png" give "C:\Templates\grid.png".
            BitmapFrame bi = BitmapFrame.Create(new Uri(stencil.FilePath + stencil.FileName));
            // A frozen bitmap cannot be changed and can be used from threads other than the one
            // that created it.
            bi.Freeze();
            SelectedStencilSource = bi;
        }

        /// <summary>
        /// Tells the user about a device arriving or leaving, and the log state; there is no
        /// taskbar icon, so the notice goes to the log.
        /// </summary>
        private void ShowTaskbarIconNotification(bool state)
        {
            // For example, "Device: connected, logging on". The value of state chooses "connected"
            // or "removed".
            logger.Info(String.Format("{0}: {1}, logging {2}", DeviceName, state ? "connected" : "removed", LogData ? "on" : "off"));
        }

        /// <summary>
        /// The settings tabs a device without known features offers; ConnectDevice rebuilds them
        /// for the connected firmware.
        /// </summary>
        private void CreateAdvancedConfigPages()
        {
            // Builds the settings tabs through ReloadViewsMenuItems.
            ReloadViewsMenuItems();
        }

        #endregion

        #region LoadSettingsLegacy

        /// <summary>
        /// The legacy settings are loaded completely before the save runs, so the save writes the
        /// values that were just loaded; a failed load saves nothing.
        /// </summary>
        private async void LoadSettingsLegacyAsync()
        {
            // The save runs only when the legacy load returns true. A failed load leaves the
            // device settings unchanged.
            if (await LoadSettingsLegacyTaskAsync())
            {
                this.ExecuteSaveSettingsCommand("Device Settings Loaded");
            }
        }

        #endregion

        #endregion
    }
}
