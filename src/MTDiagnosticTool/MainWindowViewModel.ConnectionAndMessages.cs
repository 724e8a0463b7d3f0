/*
 * Connects the main window to a touch-sensor device over USB and keeps its diagnostic view in step
 * with the device. ConnectDevice reads the device's identity and firmware revision, sets the
 * feature flags, resets the view state, rebuilds the settings menu, and then reads settings and
 * setup, using an awaited sequence on firmware 7.16 and later and a command plus a fixed wait
 * before that. ChangeSetup builds the grid of sensor bars, LED bars and drawing area once a setup
 * arrives; a setup timer resends the setup request until then. Mediator message sinks handle
 * tests, resets, upgrades, camera selection and calibration results. Most handlers that touch the
 * UI re-post themselves to the dispatcher when they are called from another thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Telrero;
using Telrero.USBLib;
using Telrero.DFULib;
using Cinch;
using MTDiagnosticTool.Views;
using MEFedMVVM.ViewModelLocator;
using MahApps.Metro.Controls.Dialogs;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.CompilerServices;


namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Runs each time a device is found. It reads the identity, enables features by revision,
        /// resets the view and either restores saved settings or starts reading the device's
        /// settings and setup.
        /// </summary>
        private void ConnectDevice()
        {
            // A new connection starts with the USB marked idle and a fresh cancellation source, so
            // a token cancelled for the previous device does not carry over.
            this.usbBusy = false;

            this.tokenSource = new CancellationTokenSource();
            this.token = this.tokenSource.Token;

            this.DeviceName = TelreroUSB.Instance.MediaName;
            this.DeviceRev = TelreroUSB.Instance.RevisionNumber;
            this.DeviceSerial = TelreroUSB.Instance.SerialNumberString;

            // With no media name the method stops here. Only the busy flag, the token source and
            // the three device properties have changed at that point; the flags, settings and
            // DeviceDetected are left as they were.
            if (DeviceName == null)
            {
                return;
            }
            // The revision is parsed with the invariant culture, so "7.43" reads as 7.43 whatever
            // the machine's locale. A revision of 0 or below leaves the feature flags as they
            // were.
            double val = Double.Parse(DeviceRev, CultureInfo.InvariantCulture);
            if (val > 0)
            {
                // Every feature flag is cleared first, then set for each level the revision
                // reaches, so a device keeps no flag of one connected before it: revision 7.45
                // enables 401 through 743 but not 751 and later.
                {
                    Is401Ready = false;
                    Is500Ready = false;
                    Is530Ready = false;
                    Is650Ready = false;    
                    Is720Ready = false;
                    Is741Ready = false;
                    Is743Ready = false;
                    Is751Ready = false;
                    Is994Ready = false;
                    Is1033Ready = false;
                    Is1040Ready = false;
                }
                if (val >= 4.01)
                {
                    Is401Ready = true;
                }
                if (val >= 4.2)
                {
                    Is500Ready = true;
                }
                if (val >= 6)
                {
                    Is530Ready = true;
                }
                if (val >= 6.5)
                {
                    Is650Ready = true;
                }
                if (val >= 7.2)
                {
                    Is720Ready = true;
                }
                if (val >= 7.33)
                {
                    is733Ready = true;
                }
                if (val >= 7.41)
                {
                    Is741Ready = true;
                }
                if (val >= 7.43)
                {
                    Is743Ready = true;
                }
                if (val >= 7.51)
                {
                    Is751Ready = true;
                }
                if (val >= 9.94)
                {
                    Is994Ready = true;
                }
                if (val >= 10.33)
                {
                    Is1033Ready = true;
                }
                if (val >= 10.40)
                {
                    Is1040Ready = true;
                }
            }

            // A fresh SettingsModel replaces the previous device's settings before InitVars
            // rebuilds the menu from the flags set above.
            this.Settings = new SettingsModel();
            // When this runs off the UI thread, InitVars only queues itself and returns, so the
            // reset happens later on the dispatcher, after the steps below have started.
            this.InitVars();

            this.DeviceDetected = true;
            ShowTaskbarIconNotification(DeviceDetected);   
            // After a firmware upgrade, this writes back the settings saved before it and blocks
            // until the save completes. Only then does the code below read anything from the
            // device.
            CheckRequestToSaveSettings();

            // Colleagues are told of the detection here only in the advanced view mode.
            if (ConfigurationViewMode == ConfigurationViewMode.Advanced)
            {
                Mediator.Instance.NotifyColleagues<Boolean>("DeviceDetectedMessage", DeviceDetected);
            }

            // The revision is parsed again, this time with NumberStyles.Any. As a number "7.2" is
            // 7.20, so it passes the 7.16 test and takes the awaited path, while "7.1" takes the
            // older path below.
            if (Double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
            {
                if (val >= 7.16)
                {                    
                    ConnectionCommandAsync();
                    return;
                }

                // For firmware older than 7.16, settings are requested first and the setup follows
                // after a fixed 500 ms pause. The pause blocks the calling thread.
                LoadSettingsCommand.Execute(true);
                Thread.Sleep(500);
                RequestSetupCommand.Execute(true);  
            }
        }

        /// <summary>
        /// Reads everything the view needs from a 7.16-or-later device, one awaited step at a time,
        /// in this order. Because the method is async void, ConnectDevice returns at the first
        /// await and never sees the sequence finish or fail.
        /// </summary>
        private async void ConnectionCommandAsync()
        {

            // Each step is awaited before the next begins, so the requests to the device never
            // overlap.
            await LoadCompilerOptions();
            await LoadTouchBoundaryAsync(null);
            // Every save writes the aux ports from Settings, so they are read as the device has them.
            await LoadAuxPortSettingsAsync();
            await RequestSetupAsync();

            // A reset asked for by RequestResetMessage ends here: its colleagues get the settings
            // read after it, on the UI thread, as the saves of older firmware send them.
            if (requestToResetSettings)
            {
                requestToResetSettings = false;
                this.dispatcher.InvokeIfRequired(() => Mediator.Instance.NotifyColleagues<SettingsModel>("RequestResetCompleteMessage", Settings));
            }
        }

        /// <summary>
        /// Restores settings after an upgrade. requestToSaveSettings is set by
        /// UpgradeExecuteCommandMessageSink, and savedSettings holds the copy taken before the
        /// upgrade started.
        /// </summary>
        private void CheckRequestToSaveSettings(Object obj = null)
        {
            // Nothing is written while the DFU device reports a deferred uninstall.
            if (requestToSaveSettings && !TelreroDFU.Instance.Device.DefferedUninstall)
            {
                SavingSettings = true;
                // A clone is used, so later edits to Settings leave the saved copy unchanged.
                Settings = savedSettings.Clone();
                // An earlier save left the event set; cleared here, the wait below lasts until
                // this save has ended.
                this.savingSettingsEvent.Reset();
                this.ExecuteSaveSettingsCommand("");
                this.savingSettingsEvent.WaitOne();     
            }
        }     

        /// <summary>
        /// Shows the information popup with whatever InfoPopupMessage currently holds. Off the UI
        /// thread it re-posts itself to the dispatcher and returns at once.
        /// </summary>
        private void ShowInfoDialogFromAsync(Object obj = null)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<Object>(ShowInfoDialogFromAsync), new Object[] { true });
                return;
            }
            // Any open popup is closed first, so the modal information dialog is the only one
            // showing.
            CloseActivePopUpCommand.Execute(true);
            this.uiVisualizerService.ShowDialog("InformationPopup", this);
        }

        /// <summary>
        /// Rebuilds the settings menu from scratch. Tabs appear in the order they are added here,
        /// and each firmware-gated tab appears only when its flag is set. For example, a revision
        /// 6.5 device gets the 4.01, 4.2, 6 and 6.5 tabs but not Touch Regions Mask, Stylus Shadow
        /// or the later ones.
        /// </summary>
        private void ReloadViewsMenuItems()
        {
            // Clearing first means a call after reconnecting never leaves tabs from the previous
            // device in the list.
            this.Views.Clear();

            // The General boot-delay tab is always present and always first, and it becomes the
            // current workspace, so each rebuild lands on it.
            var tabGeneral = new WorkspaceData(null, "ConfigGeneralView", "General", "USB Boot Delay");
            this.Views.Add(tabGeneral);
            CurrentWorkSpace = tabGeneral;

            var tabMotionFilter = new WorkspaceData(null, "ConfigFiltersView", "Filters", "Motion");
            this.Views.Add(tabMotionFilter);

            if (Is530Ready)
            {
                var tabMacMode = new WorkspaceData(null, "ConfigMacModeView", "Transforms", "Apple Settings");
                this.Views.Add(tabMacMode);
            }


            if (Is500Ready)
            {
                var tabMask = new WorkspaceData(null, "ConfigMaskView", "Filters", "Charms");
                this.Views.Add(tabMask);
            }

            if (Is720Ready)
            {
                var tabRegionsMask = new WorkspaceData(null, "ConfigRegionsMaskView", "Transforms", "Touch Regions Mask");
                this.Views.Add(tabRegionsMask);
            }

            if (Is530Ready)
            {
                var tabMouseOptions = new WorkspaceData(null, "ConfigMouseOptionsView", "Mouse", "Mouse Options");
                this.Views.Add(tabMouseOptions);
            }

            if (Is401Ready)
            {
                var tabPowerOptions = new WorkspaceData(null, "ConfigPowerOptionsView", "General", "Power Options");
                this.Views.Add(tabPowerOptions);
            }

            if (Is530Ready)
            {
                var tabTouchPosition = new WorkspaceData(null, "ConfigTouchPositionView", "Transforms", "Screen Rotation");
                this.Views.Add(tabTouchPosition);
            }

            if (Is401Ready)
            {

                var tabTouchReject = new WorkspaceData(null, "ConfigTouchRejectView", "Touch", "Touch Rejection");
                this.Views.Add(tabTouchReject);
            }

            if (Is530Ready)
            {
                var tabDeadBand = new WorkspaceData(null, "ConfigDeadBandView", "Touch", "Deadband");
                this.Views.Add(tabDeadBand);

                var tabTouchTransform = new WorkspaceData(null, "ConfigTouchTransformView", "Transforms", "Transformations");
                this.Views.Add(tabTouchTransform);

                var tabUSBPipes = new WorkspaceData(null, "ConfigUSBPipesView", "General", "Data Pipes");
                this.Views.Add(tabUSBPipes);
            }            
                        
            if (Is994Ready)
            {
                var tabIRFrequency = new WorkspaceData(null, "ConfigIRFrequencyView", "General", "IR Frequency");
                this.Views.Add(tabIRFrequency);
            }

            if (Is1033Ready)
            {
                var tabHover = new WorkspaceData(null, "ConfigHoverView", "Touch", "Hover");
                this.Views.Add(tabHover);
            }

            // Both auxiliary port tabs need firmware 10.40 or later, and they come and go
            // together.
            if (Is1040Ready)
            {
                var tabAuxPort = new WorkspaceData(null, "ConfigAuxPortView", "Auxiliary Ports", "Port 1");
                this.Views.Add(tabAuxPort);
                var tabAux2Port = new WorkspaceData(null, "ConfigAux2PortView", "Auxiliary Ports", "Port 2");
                this.Views.Add(tabAux2Port);
            }

            // Contaminants, New Touch Delay, Motion and Shadow are added for every firmware
            // revision.
            var tabCalibration = new WorkspaceData(null, "ConfigCalibrationView", "Filters", "Contaminants");
            this.Views.Add(tabCalibration);

            var tabNewTouchDelay = new WorkspaceData(null, "ConfigNewTouchDelayView", "Touch", "New Touch Delay");
            this.Views.Add(tabNewTouchDelay);

            if (Is500Ready)
            {
                var tabConfidence = new WorkspaceData(null, "ConfigConfidenceView", "Filters", "Confidence");
                this.Views.Add(tabConfidence);
            }

            var tabShadow = new WorkspaceData(null, "ConfigShadowView", "Filters", "Shadow");
            this.Views.Add(tabShadow);

            if (Is650Ready)
            {
                var tabStylus = new WorkspaceData(null, "ConfigStylusView", "Stylus", "Settings");
                this.Views.Add(tabStylus);
            }

            if (Is741Ready)
            {
                var tabStylusShadow = new WorkspaceData(null, "ConfigStylusShadowView", "Stylus", "Shadow");
                this.Views.Add(tabStylusShadow);
            }

            if (Is743Ready)
            {
                var tabPalmRejection = new WorkspaceData(null, "ConfigPalmRejectionView", "Stylus", "Palm Rejection");
                this.Views.Add(tabPalmRejection);
            }

            if (Is751Ready)
            {
                var tabWater = new WorkspaceData(null, "ConfigWaterView", "Filters", "Liquid");
                this.Views.Add(tabWater);
            }

        }

        /// <summary>
        /// Builds the diagnostic layout from SetupConfiguration once the device's setup arrives.
        /// Sensor bars sit along the top, LED bars run down the left, along the bottom and up the
        /// right, and the drawing area fills the middle. Requires the main window; without it
        /// nothing changes, and the setup timer keeps running.
        /// </summary>
        private void ChangeSetup(LEDOrientation orientation)
        {
            var viewHandle = this.ViewAwareStatusService.View as MainWindow;

            if ((viewHandle == null))
            {
                return;
            }
            // Marking the setup as received and stopping the timer ends the request loop that
            // ExecuteRequestSetupCommand starts and OnSetupTimerTick repeats.
            this.receivedSetupCommand = true;
            this.setupTimer.Stop();

            this.deviceGrid = new Grid();
            this.deviceGrid.Children.Clear();

            this.ledBars.Clear();
            this.sensorBars.Clear();

            this.deviceGrid.RenderTransformOrigin = new Point(0.5,0.5);
            // Counter-clockwise orientation mirrors the whole layout horizontally.
            this.deviceGrid.RenderTransform = orientation == LEDOrientation.CounterClockwise ?
                new ScaleTransform(-1, 1)
                : new ScaleTransform(1, 1);

            viewHandle.DiagnosticViewControl.MWRoot.Child = deviceGrid;

            // The grid gets two more rows and columns than the sensor layout. Row 0 (25 px) holds
            // the sensor bars and the last row (20 px) the bottom LED bars. Columns 0 and last (20
            // px each) hold the left and right LED bars. The inner cells share the remaining space
            // equally.
            int cols = SetupConfiguration.Columns + 2;            
            int rows = SetupConfiguration.Rows + 2;

            RowDefinition[] myRowDefinitions = new RowDefinition[rows];
            ColumnDefinition[] myColumnDefinitions = new ColumnDefinition[cols];

            myRowDefinitions[0] = new RowDefinition();
            deviceGrid.RowDefinitions.Add(myRowDefinitions[0]);
            myRowDefinitions[0].Height = new GridLength(25);

            for (int i = 1; i <= SetupConfiguration.Rows; ++i)
            {
                myRowDefinitions[i] = new RowDefinition();
                deviceGrid.RowDefinitions.Add(myRowDefinitions[i]);
                myRowDefinitions[i].Height = new GridLength(1, GridUnitType.Star);
            }

            myRowDefinitions[SetupConfiguration.Rows + 1] = new RowDefinition();
            deviceGrid.RowDefinitions.Add(myRowDefinitions[SetupConfiguration.Rows + 1]);
            myRowDefinitions[SetupConfiguration.Rows + 1].Height = new GridLength(20);

            myColumnDefinitions[0] = new ColumnDefinition();
            deviceGrid.ColumnDefinitions.Add(myColumnDefinitions[0]);
            myColumnDefinitions[0].Width = new GridLength(20);

            for (int i = 1; i <= SetupConfiguration.Columns; ++i)
            {
                myColumnDefinitions[i] = new ColumnDefinition();
                deviceGrid.ColumnDefinitions.Add(myColumnDefinitions[i]);
                myColumnDefinitions[i].Width = new GridLength(1, GridUnitType.Star);
            }

            myColumnDefinitions[SetupConfiguration.Columns + 1] = new ColumnDefinition();
            deviceGrid.ColumnDefinitions.Add(myColumnDefinitions[SetupConfiguration.Columns + 1]);
            myColumnDefinitions[SetupConfiguration.Columns + 1].Width = new GridLength(20);

            // Each sensor bar goes in the top row, shifted one column right. If two bars share an
            // Id, both controls are drawn, but the dictionary keeps only the first view model.
            foreach (SensorBar sensorBar in SetupConfiguration.SensorBars)
            {
                var sensorbarVM = new SensorBarViewModel(SetupConfiguration.CamerasPerSensorBar);
                sensorbarVM.Id = sensorBar.Id;
                var sensorBarControl = new SensorBarControl();
                sensorBarControl.DataContext = sensorbarVM;

                // Draw the SensorBar one space over from the corner (column index 0) LEDs
                Grid.SetRow(sensorBarControl, 0);
                Grid.SetColumn(sensorBarControl, sensorBar.Id + 1);

                this.deviceGrid.Children.Add(sensorBarControl);

                if (!this.sensorBars.ContainsKey(sensorBar.Id))
                {
                    this.sensorBars.Add(sensorBar.Id, sensorbarVM);
                }
            }


            // LED indices run in one unbroken sequence: down the left, through the bottom-left
            // corner, across the bottom, through the bottom-right corner, and up the right. With
            // Rows 2, VerticalLeds 10, Columns 3, HorizontalLeds 8 and CornerLeds 4, numLeds is
            // 2*10*2 + 3*8 + 4*2 = 72.
            int numLeds = (SetupConfiguration.Rows * SetupConfiguration.VerticalLeds) * 2;
            numLeds += (SetupConfiguration.Columns * SetupConfiguration.HorizontalLeds);
            numLeds += SetupConfiguration.CornerLeds * 2;
            // vBars is the number of bar Ids. For 2 rows and 3 columns it is 2*2 + 3 + 2 = 9, so
            // Ids 0 to 8 follow the same path as the LED numbering.
            int vBars = SetupConfiguration.Rows * 2 + SetupConfiguration.Columns + 2;

            for (int vIndex = 0; vIndex < SetupConfiguration.Rows; ++vIndex)
            {
                LedBarViewModel model = new LedBarViewModel();
                model.Id = vIndex;
                model.Alignment = Telrero.USBLib.Alignment.Left;
                // Left bars take the lowest indices from top to bottom. In the example, row 0 gets
                // 0 to 9 and row 1 gets 10 to 19, with Ids 0 and 1.
                model.LedRange = Enumerable.Range(vIndex * SetupConfiguration.VerticalLeds, SetupConfiguration.VerticalLeds);

                LedBarVertical vBarLeft = new LedBarVertical();
                vBarLeft.DataContext = model;


                Grid.SetRow(vBarLeft, vIndex + 1);

                Grid.SetColumn(vBarLeft, 0);

                //add it to the deviceGrid
                this.deviceGrid.Children.Add(vBarLeft);
                this.ledBars.Add(model);

                LedBarViewModel modelRight = new LedBarViewModel();
                // Right bars count back from the end. In the example, row 0 has Id 9-0-1 = 8 and
                // LEDs 72-10 = 62 to 71, and row 1 has Id 7 and LEDs 52 to 61. Numbering therefore
                // rises from the bottom row to the top row.
                modelRight.Id = vBars - vIndex - 1;
                modelRight.Alignment = Telrero.USBLib.Alignment.Right;
                modelRight.LedRange = Enumerable.Range(numLeds - ((vIndex * SetupConfiguration.VerticalLeds) + SetupConfiguration.VerticalLeds),
                    SetupConfiguration.VerticalLeds);

                LedBarVertical vBarRight = new LedBarVertical();
                vBarRight.DataContext = modelRight;

                vBarRight.RenderTransformOrigin = new Point(0.5, 0.5);
                // The right bar is mirrored vertically, matching its numbering, which rises toward
                // the top, unlike the left side.
                vBarRight.RenderTransform = new ScaleTransform(1, -1);
                Grid.SetRow(vBarRight, vIndex + 1);
                Grid.SetColumn(vBarRight, SetupConfiguration.Columns + 1);
                this.deviceGrid.Children.Add(vBarRight);
                this.ledBars.Add(modelRight);
            }

            // Bottom bars start after the left bars and the bottom-left corner. In the example the
            // offset is 20 + 4 = 24, so columns 0, 1 and 2 get 24 to 31, 32 to 39 and 40 to 47,
            // with Ids 3, 4 and 5.
            int baseOffset = SetupConfiguration.Rows * SetupConfiguration.VerticalLeds +
                             SetupConfiguration.CornerLeds;

            for (int hIndex = 0; hIndex < SetupConfiguration.Columns; ++hIndex)
            {
                LedBarViewModel model = new LedBarViewModel();
                model.Id = hIndex + SetupConfiguration.Rows + 1;
                model.Alignment = Telrero.USBLib.Alignment.Bottom;
                model.LedRange = Enumerable.Range(hIndex * SetupConfiguration.HorizontalLeds + baseOffset,
                    SetupConfiguration.HorizontalLeds);

                LedBarHorizontal hBar = new LedBarHorizontal();
                hBar.DataContext = model;

                Grid.SetRow(hBar, SetupConfiguration.Rows + 1);
                Grid.SetColumn(hBar, hIndex + 1);
                this.deviceGrid.Children.Add(hBar);
                this.ledBars.Add(model);
            }

            // The bottom-left corner follows straight after the left bars. In the example that is
            // LEDs 20 to 23 with Id 2 (Rows).
            baseOffset = SetupConfiguration.Rows * SetupConfiguration.VerticalLeds;

            LedBarViewModel modelBottomLeft = new LedBarViewModel();
            modelBottomLeft.Id = SetupConfiguration.Rows;
            modelBottomLeft.Alignment = Telrero.USBLib.Alignment.Bottom;
            modelBottomLeft.Orientation = Telrero.USBLib.Orientation.Corner;
            modelBottomLeft.LedRange = Enumerable.Range(baseOffset, SetupConfiguration.CornerLeds);

            LedBarCorner cornerLeftBar = new LedBarCorner();
            cornerLeftBar.DataContext = modelBottomLeft;

            Grid.SetRow(cornerLeftBar, SetupConfiguration.Rows + 1);
            Grid.SetColumn(cornerLeftBar, 0);
            this.deviceGrid.Children.Add(cornerLeftBar);

            // The corner control is always placed in the grid, but its view model joins ledBars
            // only when there are corner LEDs. With CornerLeds 0 its range is empty.
            if (SetupConfiguration.CornerLeds > 0)
            {
                this.ledBars.Add(modelBottomLeft);
            }

            // The bottom-right corner follows the bottom bars. In the example that is 20 + 24 + 4
            // = 48, giving LEDs 48 to 51 with Id 6, just before the right bars start at 52.
            baseOffset = SetupConfiguration.Rows * SetupConfiguration.VerticalLeds +
                         SetupConfiguration.Columns * SetupConfiguration.HorizontalLeds +
                         SetupConfiguration.CornerLeds;

            LedBarViewModel modelBottomRight = new LedBarViewModel();
            modelBottomRight.Id = SetupConfiguration.Rows + 1 + SetupConfiguration.Columns;
            modelBottomRight.Alignment = Telrero.USBLib.Alignment.Bottom;
            modelBottomRight.Orientation = Telrero.USBLib.Orientation.Corner;
            modelBottomRight.LedRange = Enumerable.Range(baseOffset, SetupConfiguration.CornerLeds);


            LedBarCorner cornerRightBar = new LedBarCorner();
            cornerRightBar.DataContext = modelBottomRight;

            Grid.SetRow(cornerRightBar, SetupConfiguration.Rows + 1);
            Grid.SetColumn(cornerRightBar, SetupConfiguration.Columns + 1);
            this.deviceGrid.Children.Add(cornerRightBar);

            if (SetupConfiguration.CornerLeds > 0)
            {
                this.ledBars.Add(modelBottomRight);
            }
            // The drawing area covers every inner cell, from row 1 and column 1 across Rows by
            // Columns cells.
            this.drawControl = new DrawControl(this);
            Grid.SetRowSpan(drawControl, SetupConfiguration.Rows);
            Grid.SetColumnSpan(drawControl, SetupConfiguration.Columns);
            Grid.SetRow(drawControl, 1);
            Grid.SetColumn(drawControl, 1);
            deviceGrid.Children.Add(this.drawControl);
            
            this.drawControl.RenderTransformOrigin = new Point(0.5, 0.5);
            // Inside the grid, which is already mirrored for counter-clockwise orientation, this
            // second flip cancels the first, so drawing is not shown mirrored.
            this.drawControl.RenderTransform = (orientation == LEDOrientation.CounterClockwise) ?
                new ScaleTransform(-1, 1)
                : new ScaleTransform(1, 1);

            // Screen size is passed on only when both sides are positive. Otherwise the draw
            // control and the three test view models keep the sizes they had.
            if (Settings.ScreenWidth > 0 && Settings.ScreenHeight > 0)
            {
                this.drawControl.ScreenWidth = this.stylusCalibrationVM.ScreenWidth = this.testDrawVM.ScreenWidth = this.testTapVM.ScreenWidth = Settings.ScreenWidth;
                this.drawControl.ScreenHeight = this.stylusCalibrationVM.ScreenHeight = this.testDrawVM.ScreenHeight = this.testTapVM.ScreenHeight = Settings.ScreenHeight; 
            }
            // The new draw control takes its drawing options from the view model, so a rebuild
            // does not reset them.
            this.drawControl.ThicknessEnabled = this.ThicknessEnabled;
            this.drawControl.StylusEnabled = this.StylusEnabled;
            this.drawControl.DrawColorMode = this.DrawColorMode;
            this.drawControl.DrawMode = this.DrawMode;
        }

        /// <summary>
        /// Returns the view to its disconnected state. Off the UI thread it re-posts itself to the
        /// dispatcher and returns, so all of its work runs on the UI thread.
        /// </summary>
        private void InitVars(Object obj = null)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<Object>(InitVars), new Object[] { true });
                return;
            }
            // The timer is stopped and the received flag cleared, so after the next setup request
            // the timer resends it until ChangeSetup sets the flag again.
            this.setupTimer.Stop();
            this.receivedSetupCommand = false;


            // New collections replace the old ones, so bars, cameras and LED ids of the previous
            // device are gone before a new setup is drawn.
            this.sensorBars = new Dictionary<int, SensorBarViewModel>();
            this.LedBars = new List<LedBarViewModel>();
            this.cameras = new Dictionary<int, CameraViewModel>();
            this.selectedCamera = null;

            this.LedIds = new List<string>();
            this.CompletedTests = 0;
            this.LogData = false;

            this.IsCalibrating = false;
            this.CalibrationStatus = SensorBarStatus.Unconfigured;


            this.deviceGrid.Children.Clear();
            // A reset asked for by a running test reconnects the device; that test goes on.
            if (!this.requestToResetSettings)
            {
                foreach (var t in this.Tests)
                {
                    t.Status = TestStatus.Idle;
                    t.Message = "Waiting";
                }
                TestInProgress = false;
            }

            // The sensor bars loaded from the XML configuration are cleared.
            // CameraSelectedMessageSink later calls CreateConfig when it finds this list empty.
            XMLConfigReader.Instance.SetupConfiguration.SensorBars.Clear();
            activeTouches.Clear();
            firstTouches.Clear();
            this.Views.Clear();
        
        
            
            // Without the main window, Views stays empty, because it was cleared above and the
            // menu is not rebuilt.
            var viewHandle = this.ViewAwareStatusService.View as MainWindow;

            if ((viewHandle == null))
            {
                return;
            }

            ReloadViewsMenuItems();

            viewHandle.InvalidateVisual();
        }

        /// <summary>
        /// Runs the tests one after another. Each completion counts, including a failure, and only
        /// a test that did not fail leads on to the next.
        /// </summary>
        [MediatorMessageSink("TestCompleteMessage")]
        private void TestCompleteMessageSink(ITest test)
        {
            this.CompletedTests += 1;

            if (test.Status == TestStatus.Failed)
            {
                return;
            }

            // Whatever GetCurrentTest returns is started. When it returns null, the run ends.
            var current = this.GetCurrentTest();
            if (current != null)
            {
                current.StartTestCommand.Execute(null);
            }
        }

        /// <summary>
        /// Reboots the device and reconnects. The rtn value false does nothing. Firmware 7.16 and
        /// later goes through a DFU post-reset and a full ConnectDevice. Older firmware only
        /// reloads settings.
        /// </summary>
        [MediatorMessageSink("RequestResetMessage")]
        private async void RequestResetMessageSink(bool rtn)
        {
            if (rtn)
            {
                try
                {
                    // Kept until the settings read after the reset are handed on, so the tests
                    // waiting for them stay as they are and no save popup shows.
                    requestToResetSettings = true;
                    TelreroUSB.Instance.RequestReboot();
                                        
                    // A revision that does not parse throws here and ends in the error message
                    // below.
                    if (Double.Parse(TelreroUSB.Instance.RevisionNumber, CultureInfo.InvariantCulture) >= 7.16)
                    {
                        // The USB reader and its device-event monitoring are stopped, and there is
                        // a 500 ms blocking pause before the DFU post-reset is awaited.
                        TelreroUSB.Instance.Stop();
                        TelreroUSB.Instance.MonitorDeviceEvents(false);
                        System.Threading.Thread.Sleep(500);
                        await TelreroDFU.Instance.Device.PostResetAsync();

                        // ConnectDevice runs only while the USB background worker exists. It then
                        // reaches ConnectionCommandAsync, which clears requestToResetSettings.
                        if (TelreroUSB.Instance.BackgroundWorker != null)
                        {
                            ConnectDevice();
                        }                        
                    }
                    else
                    {
                        LoadSettingsCommand.Execute(null);
                    }

                    ((MainWindow)this.ViewAwareStatusService.View).WindowState = WindowState.Normal;
                    ((MainWindow)this.ViewAwareStatusService.View).Activate();
                }
                catch (Exception ex)
                {
                    // Any failure in the reboot or reconnect is shown as a message box and is not
                    // rethrown.
                    this.messageBoxService.ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Forwards a request from a colleague to the setup command. The value false is ignored.
        /// </summary>
        [MediatorMessageSink("RequestSetupMessage")]
        private void RequestSetupMessageSink(bool rtn)
        {
            if (rtn)
            {         
                    RequestSetupCommand.Execute(true);                               
            }
        }

        /// <summary>
        /// Starts a firmware upgrade. A device already in DFU mode is upgraded straight away.
        /// Otherwise the current settings are kept first, so that CheckRequestToSaveSettings can
        /// write them back when the device reconnects.
        /// </summary>
        [MediatorMessageSink("UpgradeExecuteCommandMessage")]
        private void UpgradeExecuteCommandMessageSink(bool rtn)
        {
            if (TelreroDFU.Instance.Device.DfuMode)
            {
                upgradeVM.StartUpgrade();
            }
            else
            {

                // This flag makes the next ConnectDevice restore savedSettings through
                // CheckRequestToSaveSettings.
                requestToSaveSettings = true;
                double val = 0;
                if(Double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                {
                    if (val >= 7.16)
                    {
                        BeginUpgradeAsync();
                        return;
                    }
                }

                // Older firmware reloads its settings and waits a blocking 2 seconds for them
                // before they are cloned and the upgrade starts.
                this.LoadSettingsCommand.Execute(true);
                Thread.Sleep(2000);

                this.savedSettings = Settings.Clone();
                upgradeVM.StartUpgrade();
            }
        }

        /// <summary>
        /// Used for firmware 7.16 and later. It clones the settings, starts the DFU session and
        /// resets the device, in that order. There is no await, so the method runs to completion
        /// synchronously.
        /// </summary>
        private async void BeginUpgradeAsync()
        {
            // The settings read at connection are the ones CheckRequestToSaveSettings writes back.
            this.savedSettings = Settings.Clone();
            TelreroDFU.Instance.Begin();
            TelreroDFU.Instance.Device.Reset();
        }

        /// <summary>
        /// Shows a fixed communication-error message in the information popup, on the UI thread.
        /// Unlike ShowInfoDialogFromAsync, it does not close other popups first.
        /// </summary>
        private void ShowError(bool rtn)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<bool>(ShowError), new Object[] { rtn });
                return;
            }

            this.InfoPopupMessage = "There was a problem communicating\nwith the ShadowSense device.";
            this.uiVisualizerService.ShowDialog("InformationPopup", this);
        }

        /// <summary>
        /// When an upgrade starts, the USB reader and its device-event monitoring stop. These are
        /// the same two calls RequestResetMessageSink makes before its post-reset. The work is done
        /// on the UI thread.
        /// </summary>
        [MediatorMessageSink("UpgradeStartedMessage")]
        private void UpgradeStartedMessageSink(bool rtn)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<bool>(UpgradeStartedMessageSink), new Object[] { rtn });
                return;
            }
            if (rtn)
            {
                TelreroUSB.Instance.Stop();
                TelreroUSB.Instance.MonitorDeviceEvents(false);
            }
        }

        /// <summary>
        /// Shows one camera's LEDs on every LED bar and counts the failed ones. A null camera or
        /// one with no LEDs only resets TotalFailedLeds to 0.
        /// </summary>
        [MediatorMessageSink("CameraSelectedMessage")]
        private void CameraSelectedMessageSink(CameraViewModel camera)
        {
            CameraViewModel cam = null;
            this.TotalFailedLeds = 0;
            if (camera == null)
            {
                return;
            }

            if (camera.Leds.Count == 0)
            {
                return;
            }

            // An empty XML configuration is created before any camera is looked up in it.
            if (XMLConfigReader.Instance.SetupConfiguration.SensorBars.Count() == 0)
            {
                XMLConfigReader.Instance.CreateConfig();
            }


            // Only the camera in the dictionary with the same Id stays selected. If no Id matches,
            // cam stays null.
            foreach (var c in cameras)
            {
                if (camera.Id != c.Value.Id)
                {
                    c.Value.IsSelected = false;
                }
                else
                {
                    cam = c.Value;
                    cam.IsSelected = true;
                }
            }

            // Each bar is refilled with the camera's LEDs at the indices of its LedRange. Because
            // the ranges follow the numbering built in ChangeSetup, every LED of the camera lands
            // on exactly one bar.
            foreach (var ledbar in ledBars)
            {
                ledbar.Leds.Clear();

                // When the configuration has no entry for this camera, statuses are still set, but
                // bands are not set and no failures are counted.
                Camera configFileCam = XMLConfigReader.Instance.SetupConfiguration.GetCameraById(camera.Id);

                foreach (int ledIndex in ledbar.LedRange)
                {
                    cam.Leds[ledIndex].Status = Settings.GetLedStatus(cam.Leds[ledIndex], configFileCam);
                    if (configFileCam != null)
                    {
                        Settings.SetLedBand(cam.Leds[ledIndex], configFileCam);

                        // LEDs the bars show in the fail colour count as failures; TotalFailedLeds
                        // is reset to 0 at the top for each selection.
                        if (cam.Leds[ledIndex].Status == LEDVisibilityStatus.Bad)
                        {
                            TotalFailedLeds++;
                        }
                    }

                    ledbar.Leds.Add(cam.Leds[ledIndex]);

                }
            }

            // The property is set, not the field, so a change notification for the selected camera
            // can go out.
            this.SelectedCamera = cam;

        }


        /// <summary>
        /// Stores touch calibration points only when the calibration passed. A failed run leaves
        /// the settings unchanged.
        /// </summary>
        [MediatorMessageSink("TouchCalibrationCompleteMessage")]
        private void TouchCalibrationCompleteMessageSink(TouchCalibrationViewModel tcVM)
        {
            if (tcVM.Status == TestStatus.Passed)
            {
                Settings.SetTouchCalibrationPoints(tcVM.CalTouch);
            }
        }

        /// <summary>
        /// Resizes the draw control to its container after a 250 ms delay, giving the layout time
        /// to produce ActualWidth and ActualHeight.
        /// </summary>
        private async void RestoreScreenOrientationAsync()
        {
            await System.Threading.Tasks.TaskEx.Delay(250);

            var viewHandle = this.ViewAwareStatusService.View as MainWindow;

            if ((viewHandle == null))
            {
                return;
            }

            // The width is the container width minus the camera padding. The height also subtracts
            // the width of the vertical LED control.
            this.drawControl.Width = viewHandle.DiagnosticViewControl.BarsContainer.ActualWidth - cameraPadding.Right;
            this.drawControl.Height = viewHandle.DiagnosticViewControl.BarsContainer.ActualHeight - led2VControl.ActualWidth - cameraPadding.Bottom;

            // The added size is twice one cell's share. For example, a height of 400 with 4 rows
            // adds 200, for 600 in total, and a width of 600 with 6 columns adds 200, for 800.
            double addRow = 2 * drawControl.Height / (SetupConfiguration.Rows);
            double addCol = 2 * drawControl.Width / SetupConfiguration.Columns;

            this.drawControl.Height += addRow;
            this.drawControl.Width += addCol;
        }

        /// <summary>
        /// Stores the stylus calibration sizes and mode whatever the result of the calibration.
        /// </summary>
        [MediatorMessageSink("StylusCalibrationCompleteMessage")]
        private void StylusCalibrationCompleteMessageSink(StylusCalibrationViewModel scVM)
        {
            Settings.SetStylusCalibrationSizes(scVM.StylusAreaMin, scVM.StylusAreaMax, scVM.Mode);
        }

        /// <summary>
        /// A null from the wizard keeps the current settings but still saves them.
        /// </summary>
        [MediatorMessageSink("SaveWizardConfigurationDataMessage")]
        private void SaveWizardConfigurationDataMessageSink(SettingsModel sM)
        {
            // The wizard's settings are the ones saved.
            if (sM != null)
            {
                this.Settings = sM;
            }
            ExecuteSaveSettingsCommand("");
        }

        /// <summary>
        /// Shows the information popup with the last message it held, marshalled to the UI thread.
        /// </summary>
        private void ExecuteShowLastErrorCommand(object args)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<object>(ExecuteShowLastErrorCommand), new object[] { true });
                return;
            }

            ShowInfoDialogFromAsync();
        }

        /// <summary>
        /// Asks the device to calibrate. The request is made from the UI thread.
        /// </summary>
        private void ExecuteCalibrateCommand(object args)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<object>(ExecuteCalibrateCommand), new object[] { true });
                return;
            }

            TelreroUSB.Instance.RequestCalibration();
        }

        /// <summary>
        /// Sends the read-flash-calibration feature report. The buffer has the report's length,
        /// byte 0 holds the report id, and the remaining bytes stay zero. Nothing is sent while the
        /// device is disconnected.
        /// </summary>
        private void ExecuteReadFlashCalibrationCommand(object args)
        {
            byte[] outReport = new byte[OutFeatureReport.ReadFlashCalibration.GetLength()];
            outReport[0] = (byte)OutFeatureReport.ReadFlashCalibration;

            if (TelreroUSB.Instance.IsConnected)
            {
                TelreroUSB.Instance.WriteFeatureReport(outReport);
            }
        }

        /// <summary>
        /// Repeats the setup request until a setup has been drawn. ChangeSetup sets
        /// receivedSetupCommand, which stops the timer on the next tick.
        /// </summary>
        private void OnSetupTimerTick(object o, EventArgs e)
        {
            if (this.receivedSetupCommand)
            {
                this.setupTimer.Stop();
                return;
            }


            // A tick is skipped while the USB worker is missing or busy, or while calibration
            // runs. The timer keeps going, so the request is retried on a later tick.
            if (TelreroUSB.Instance.BackgroundWorker != null && !TelreroUSB.Instance.BackgroundWorker.IsBusy && !IsCalibrating)
            {
                RequestSetupCommand.Execute(true);
            }

        }

        /// <summary>
        /// Sends the write-flash-calibration feature report, built the same way as the read report,
        /// and only while the device is connected.
        /// </summary>
        private void ExecuteWriteFlashCalibrationCommand(object args)
        {
            byte[] outReport = new byte[OutFeatureReport.WriteFlashCalibration.GetLength()];
            outReport[0] = (byte)OutFeatureReport.WriteFlashCalibration;

            if (TelreroUSB.Instance.IsConnected)
            {
                TelreroUSB.Instance.WriteFeatureReport(outReport);
            }
        }

        /// <summary>
        /// Clears the diagnostic view and asks the device for its setup. It runs on the UI thread
        /// and restarts the timer that repeats the request until ChangeSetup runs.
        /// </summary>
        private void ExecuteRequestSetupCommand(object args)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<object>(ExecuteRequestSetupCommand), new object[] { true });
                return;
            }

            CloseActivePopUpCommand.Execute(true);

            // The bars, cameras and LED ids are replaced and the grid is emptied, so nothing from
            // the last setup remains while the new one is awaited.
            this.sensorBars = new Dictionary<int, SensorBarViewModel>();
            this.LedBars = new List<LedBarViewModel>();
            this.cameras = new Dictionary<int, CameraViewModel>();
            this.selectedCamera = null;

            this.LedIds = new List<string>();

            this.deviceGrid.Children.Clear();
            this.deviceGrid.InvalidateVisual();

            // When the device is disconnected, the view is left empty and the timer is not
            // started.
            if (!TelreroUSB.Instance.IsConnected)
            {
                return;
            }

            this.setupTimer.Start();

            double val = 0.0;
            // Firmware 7.16 and later uses the async request. Older firmware, or a revision that
            // does not parse, uses the direct USB request.
            if (Double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
            {
                if (val >= 7.16)
                {
                    RequestSetupAsync();
                    return;
                }
            }

            TelreroUSB.Instance.RequestSetup();
        }

    }
}
