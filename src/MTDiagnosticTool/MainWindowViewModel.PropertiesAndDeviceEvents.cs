/*
 * Exposes the main window's bindable state and reacts to the USB touch device. Almost every
 * property stores a field and raises a cached change event; some also save to App.config, push
 * draw flags to the draw control, or read and write through the shared Settings object.
 * ViewAwareStatusService_ViewLoaded wires the device events, applies stored preferences, picks the
 * start tab and starts a 500 ms connect timer. Each tick of that timer runs ConnectToTelreroUSB on
 * a background worker until a device opens. Device events arrive on the library's threads and most
 * are moved onto the dispatcher before they touch view state. The setup and camera handlers
 * together announce when every active camera has reported after a setup, and the acknowledgement
 * handlers complete the waits held by load and save code.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using Telrero.USBLib;
using Telrero.DFULib;
using NLog;
#endregion

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Commands

        /// <summary>
        /// The command properties can only be assigned inside this class. SetActiveTab runs
        /// DiagnosticViewCommand, SettingsViewCommand, TestViewCommand or UpgradeViewCommand with
        /// the argument true. CurrentTabitem is first set in ViewAwareStatusService_ViewLoaded, so
        /// those four must be assigned before that point.
        /// </summary>
        public SimpleCommand<object, object> ShowLedDataCommand { get; private set; }

        public SimpleCommand<Object, Object> ExportCalibrationCommand { get; private set; }

        public SimpleCommand<Object, Object> ImportCalibrationCommand { get; private set; }

        public SimpleCommand<Object, Object> DiagnosticViewCommand { get; private set; }

        public SimpleCommand<Object, Object> SettingsViewCommand { get; private set; }

        public SimpleCommand<Object, Object> TestViewCommand { get; private set; }

        public SimpleCommand<Object, Object> TestReportCommand { get; private set; }

        public SimpleCommand<Object, Object> StartTestCommand { get; private set; }

        public SimpleCommand<Object, Object> StopTestCommand { get; private set; }

        public SimpleCommand<Object, Object> UpgradeViewCommand { get; private set; }

        /// <summary>
        /// These two take EventToCommandArgs, the argument type Cinch passes when a view event is
        /// routed to a command, rather than a plain object parameter.
        /// </summary>
        public SimpleCommand<object, EventToCommandArgs> EnableFlyoutCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> GetShape { get; private set; }

        public SimpleCommand<Object, Object> TaskbarIconClosePopupCommand { get; private set; }
        public SimpleCommand<Object, Object> TaskbarIconProfileSelectedCommand { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        /// Recomputed on every read from the local clock and formatted with the current culture's
        /// short date pattern. No change notification is raised, so a bound view keeps the date
        /// from its last read.
        /// </summary>
        public string Now
        {
            get
            {
                return DateTime.Now.ToShortDateString();
            }
        }

        /// <summary>
        /// Like most properties below, the setter stores the value and raises a change event with a
        /// cached PropertyChangedEventArgs instance. It does not compare old and new values, so
        /// assigning the same value again still notifies bindings.
        /// </summary>
        public int TotalFailedLeds
        {
            get
            {
                return this.totalFailedLeds;
            }
            set
            {
                this.totalFailedLeds = value;
                this.NotifyPropertyChanged(totalFailedLedsChangeArgs);
            }
        }

        /// <summary>
        /// Keeps the colour and a matching brush in step. Each assignment builds a new
        /// SolidColorBrush from the A, R, G and B parts through LedFailColorBrush, so the brush is
        /// announced first, then the colour. Example: an opaque red gives a brush with A 255, R
        /// 255, G 0, B 0.
        /// </summary>
        public Color LedFailColor
        {
            get
            {
                return this.ledFailColor;
            }
            set
            {
                this.ledFailColor = value;
                this.LedFailColorBrush = new SolidColorBrush(Color.FromArgb(LedFailColor.A, LedFailColor.R, LedFailColor.G, LedFailColor.B));
                this.NotifyPropertyChanged(ledFailColorChangeArgs);
            }
        }

        public SolidColorBrush LedFailColorBrush
        {
            get
            {
                return this.ledFailColorBrush;
            }
            set
            {
                this.ledFailColorBrush = value;
                this.NotifyPropertyChanged(ledFailColorBrushChangeArgs);
            }
        }

        /// <summary>
        /// ViewAwareStatusService_ViewLoaded fills the backing field directly and raises this
        /// property's notification itself, so this setter is not the only way the list changes.
        /// </summary>
        public List<Stencil> StencilList
        {
            get
            {
                return this.stencilList;
            }
            set
            {
                this.stencilList = value;
                this.NotifyPropertyChanged(stencilListChangeArgs);
            }
        }

        /// <summary>
        /// The new stencil is passed to LoadStencil before the change is announced, so anything
        /// reacting to the notification runs after LoadStencil has returned. A null value is passed
        /// on as it is.
        /// </summary>
        public Stencil CurrentStencil
        {
            get
            {
                return this.currentStencil;
            }
            set
            {
                this.currentStencil = value;
                LoadStencil(this.currentStencil);
                this.NotifyPropertyChanged(currentStencilChangeArgs);
            }
        }

        public BitmapSource SelectedStencilSource
        {
            get
            {
                return this.selectedStencilSource;
            }
            set
            {
                this.selectedStencilSource = value;
                this.NotifyPropertyChanged(selectedStencilSourceChangeArgs);
            }
        }

        /// <summary>
        /// Only a different mode is written into Settings.ScreenRotation as its Orientation. The
        /// change event fires even when the same mode is assigned again, so bindings can refresh
        /// without touching the settings.
        /// </summary>
        public ScreenRotationMode CurrentScreenRotation
        {
            get
            {
                return this.currentScreenRotation;
            }
            set
            {
                if (value != this.currentScreenRotation)
                {
                    this.currentScreenRotation = value;
                    Settings.ScreenRotation = this.currentScreenRotation.Orientation;
                }
                this.NotifyPropertyChanged(currentScreenRotationChangeArgs);
            }
        }

        public List<ScreenRotationMode> ScreenRotationList
        {
            get
            {
                return this.screenRotationList;
            }
            set
            {
                this.screenRotationList = value;
                this.NotifyPropertyChanged(screenRotationListChangeArgs);
            }
        }

        /// <summary>
        /// The touch handlers check this field for null, so touches that arrive before a control is
        /// assigned are still tracked in the touch maps but not drawn.
        /// </summary>
        public DrawControl DrawControl
        {
            get
            {
                return this.drawControl;
            }
            set
            {
                this.drawControl = value;
                this.NotifyPropertyChanged(drawControlChangeArgs);
            }
        }

        /// <summary>
        /// A read-only string form of the appVersion field; with no setter, it never raises a
        /// notification.
        /// </summary>
        public string AppVersion
        {
            get
            {
                return appVersion.ToString();
            }
        }

        public bool InputSerialShowing
        {
            get
            {
                return this.inputSerialShowing;
            }
            set
            {
                this.inputSerialShowing = value;
                this.NotifyPropertyChanged(inputSerialShowingChangeArgs);
            }
        }

        /// <summary>
        /// Loaded from the CMMode key of App.config when the view loads; changes made here are not
        /// written back to the file.
        /// </summary>
        public bool CMMode
        {
            get
            {
                return this.cmMode;
            }
            set
            {
                this.cmMode = value;
                this.NotifyPropertyChanged(cmModeChangeArgs);
            }
        }

        /// <summary>
        /// Each change is pushed to the draw control together with the stylus flag, the colour mode
        /// and the draw mode, all read from the fields. The control therefore always receives the
        /// full current set rather than the one flag that changed.
        /// </summary>
        public bool ThicknessEnabled
        {
            get
            {
                return this.thicknessEnabled;
            }
            set
            {
                this.thicknessEnabled = value;
                this.NotifyPropertyChanged(thicknessEnabledChangeArgs);
                this.AlertDrawControl(thicknessEnabled, stylusEnabled, drawColorMode, drawMode);
            }
        }

        /// <summary>
        /// Follows the same flow as ThicknessEnabled. TouchDown and TouchMove also pass this flag
        /// when drawing, so a change takes effect with the next touch packet.
        /// </summary>
        public bool StylusEnabled
        {
            get
            {
                return this.stylusEnabled;
            }
            set
            {
                this.stylusEnabled = value;
                this.NotifyPropertyChanged(stylusEnabledChangeArgs);
                this.AlertDrawControl(thicknessEnabled, stylusEnabled, drawColorMode, drawMode);
            }
        }

        public ObservableCollection<VirtualButtonViewModel> Com1VirtualButtons 
        {
            get
            {
                return this.com1VirtualButtons;
            }
            set
            {
                this.com1VirtualButtons = value;
                this.NotifyPropertyChanged(com1VirtualButtonsChangeArgs);
            }
        }

        public ObservableCollection<VirtualButtonViewModel> Com2VirtualButtons
        {
            get
            {
                return this.com2VirtualButtons;
            }
            set
            {
                this.com2VirtualButtons = value;
                this.NotifyPropertyChanged(com2VirtualButtonsChangeArgs);
            }
        }

        /// <summary>
        /// DeviceRemoved sets this to false. Switching ConfigurationViewMode to Advanced forwards
        /// its current value to other view models through DeviceDetectedMessage.
        /// </summary>
        public bool DeviceDetected
        {
            get
            {
                return this.deviceDetected;
            }
            set
            {
                this.deviceDetected = value;
                this.NotifyPropertyChanged(deviceDetectedChangeArgs);
            }
        }

        public bool StencilIsChecked
        {
            get
            {
                return this.stencilIsChecked;
            }
            set
            {
                this.stencilIsChecked = value;
                NotifyPropertyChanged(stencilIsCheckedChangeArgs);
            }
        }

        /// <summary>
        /// The progress counters are bytes, so both the progress and the total can hold only values
        /// from 0 to 255.
        /// </summary>
        public byte SaveSettingsProgress
        {
            get
            {
                return this.saveSettingsProgress;
            }
            set
            {
                this.saveSettingsProgress = value;
                NotifyPropertyChanged(saveSettingsProgressChangeArgs);
            }
        }

        public byte SaveSettingsProgressTotal
        {
            get
            {
                return this.saveSettingsProgressTotal;
            }
            set
            {
                this.saveSettingsProgressTotal = value;
                NotifyPropertyChanged(saveSettingsProgressTotalChangeArgs);
            }
        }

        public bool SavingSettings
        {
            get
            {
                return this.savingSettings;
            }
            set
            {
                this.savingSettings = value;
                NotifyPropertyChanged(savingSettingsChangeArgs);
            }
        }

        public WorkspaceData CurrentWorkSpace
        {
            get
            {
                return this.currentWorkSpace;
            }
            set
            {
                this.currentWorkSpace = value;
                this.NotifyPropertyChanged(currentWorkSpaceChangeArgs);
            }
        }

        public bool WorkerBusy
        {
            get
            {
                return this.workerBusy;
            }
            set
            {
                this.workerBusy = value;
                this.NotifyPropertyChanged(workerBusyChangeArgs);
            }
        }

        /// <summary>
        /// SettingsViewEnabled, DiagnosticViewEnabled, TestViewEnabled, UpgradeViewEnabled and
        /// WizardViewEnabled are each read from an App.config key at load. ConfigurationViewMode
        /// also switches DiagnosticViewEnabled, and whichever assignment comes last wins.
        /// </summary>
        public bool SettingsViewEnabled
        {
            get
            {
                return this.settingsViewEnabled;
            }
            set
            {
                this.settingsViewEnabled = value;
                this.NotifyPropertyChanged(settingsViewEnabledChangeArgs);
            }
        }

        public bool DiagnosticViewEnabled
        {
            get
            {
                return this.diagnosticViewEnabled;
            }
            set
            {
                this.diagnosticViewEnabled = value;
                this.NotifyPropertyChanged(diagnosticViewEnabledChangeArgs);
            }
        }

        /// <summary>
        /// CalibrationStatusChanged assigns this from the library's reporting thread without the
        /// dispatcher, so its change event is raised on that thread.
        /// </summary>
        public bool IsCalibrating
        {
            get
            {
                return this.isCalibrating;
            }
            set
            {
                this.isCalibrating = value;
                this.NotifyPropertyChanged(isCalibratingChangeArgs);
            }
        }

        public bool TestViewEnabled
        {
            get
            {
                return this.testViewEnabled;
            }
            set
            {
                this.testViewEnabled = value;
                NotifyPropertyChanged(testViewEnabledChangeArgs);
            }
        }

        public bool UpgradeViewEnabled
        {
            get
            {
                return this.upgradeViewEnabled;
            }
            set
            {
                this.upgradeViewEnabled = value;
                NotifyPropertyChanged(upgradeViewEnabledChangeArgs);
            }
        }

		public bool WizardViewEnabled
        {
            get
            {
                return this.wizardViewEnabled;
            }
            set
            {
                this.wizardViewEnabled = value;
                NotifyPropertyChanged(wizardViewEnabledChangeArgs);
            }
        }

        /// <summary>
        /// Refreshed from Settings.GetPowerMode each time the power options tab of the settings
        /// view is selected.
        /// </summary>
        public DevicePowerMode PowerState
        {
            get
            {
                return this.powerState;
            }
            set
            {
                this.powerState = value;
                NotifyPropertyChanged(powerStateChangeArgs);
            }
        }

        /// <summary>
        /// The modes Device > Power offers to set.
        /// </summary>
        public IEnumerable<PowerMode> PowerModes
        {
            get
            {
                // Builds a lazy sequence of three PowerMode wrappers: Active, Idle and Sleep, in
                // that order. Each enumeration creates new wrapper objects, so a bound list gets
                // new items after every re-read.
                return new[] { DevicePowerMode.Active, DevicePowerMode.Idle, DevicePowerMode.Sleep }.Select(m => new PowerMode(m));
            }
        }

        public int SelectedSettingsTab
        {
            get
            {
                return this.selectedSettingsTab;
            }
            set
            {
                // The index is stored before the lookup. ElementAtOrDefault returns null for an
                // index outside Views, and the null-conditional then gives no match, so no power
                // read happens. Example: with three pages in Views, index 5 reads nothing.
                this.selectedSettingsTab = value;
                // The Power Options tab of the settings view triggers a fresh power-mode read each
                // time it is selected; its index depends on the pages the revision enables.
                if(this.Views.ElementAtOrDefault(selectedSettingsTab)?.ViewLookupKey == "ConfigPowerOptionsView")
                {
                    // The power mode is read before the tab change is announced, so the power
                    // options page finds PowerState already set.
                    PowerState = Settings.GetPowerMode();
                }
                NotifyPropertyChanged(selectedSettingsTabChangeArgs);
            }
        }

        public bool WindowFullscreen
        {
            get
            {
                return this.windowFullscreen;
            }
            set
            {
                this.windowFullscreen = value;
                NotifyPropertyChanged(windowFullscreenChangeArgs);
            }
        }

        public bool AdminUsb 
        {
            get
            {
                return this.adminUsb;
            }
            set
            {
                // Only a real change does anything. The value is saved to the AdminUsb key of the
                // executable's App.config, and the appSettings section is refreshed so later
                // ConfigurationManager.AppSettings reads return the new text. Then the USB library
                // is switched. The key must already exist in App.config, because the indexer
                // result is used directly. Reassigning the same value raises no notification.
                if(value != this.adminUsb)
                {
                    this.adminUsb = value;
                    // Open App.Config of executable
                    System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    // Add an Application Setting.
                    config.AppSettings.Settings["AdminUsb"].Value = this.adminUsb.ToString();

                    // Save the configuration file.
                    config.Save(ConfigurationSaveMode.Modified);

                    
                    ConfigurationManager.RefreshSection("appSettings");
                    TelreroUSB.Instance.AdminUsb = adminUsb;
                    NotifyPropertyChanged(adminUsbChangeArgs);
                }
            }
        }

        public bool LogData
        {
            get
            {
                return this.logData;
            }
            set
            {
                // Only a differing value is applied. Bindings are notified before the USB
                // library's logging flag is switched, and the value is not saved to App.config.
                if(value != this.logData)
                {
                    this.logData = value;
                    NotifyPropertyChanged(logDataChangeArgs);
                    TelreroUSB.Instance.LogOn = this.LogData;
                }
            }
        }

        /// <summary>
        /// CalibrationStatusChanged sets this on the dispatcher to either CalibrationStart or
        /// CalibrationDone.
        /// </summary>
        public SensorBarStatus CalibrationStatus
        {
            get
            {
                return this.calibrationStatus;
            }
            set
            {
                this.calibrationStatus = value;
                NotifyPropertyChanged(calibrationStatusChangeArgs);
            }
        }

        /// <summary>
        /// Each of these flags is a plain notifying boolean: its setter stores the value and raises
        /// only its own change event.
        /// </summary>
        public bool Is401Ready
        {
            get
            {
                return this.is401Ready;
            }
            set
            {
                this.is401Ready = value;
                NotifyPropertyChanged(is401ReadyChangeArgs);
            }
        }

        public bool Is500Ready
        {
            get
            {
                return this.is500Ready;
            }
            set
            {
                this.is500Ready = value;
                NotifyPropertyChanged(is500ReadyChangeArgs);
            }
        }

        public bool Is530Ready
        {
            get
            {
                return this.is530Ready;
            }
            set
            {
                this.is530Ready = value;
                NotifyPropertyChanged(is530ReadyChangeArgs);
            }
        }

        public bool Is650Ready
        {
            get
            {
                return this.is650Ready;
            }
            set
            {
                this.is650Ready = value;
                NotifyPropertyChanged(is650ReadyChangeArgs);
            }
        }

        public bool Is720Ready
        {
            get
            {
                return this.is720Ready;
            }
            set
            {
                this.is720Ready = value;
                NotifyPropertyChanged(is720ReadyChangeArgs);
            }
        }

        public bool Is741Ready
        {
            get
            {
                return this.is741Ready;
            }
            set
            {
                this.is741Ready = value;
                NotifyPropertyChanged(is741ReadyChangeArgs);
            }
        }

        public bool Is743Ready
        {
            get
            {
                return this.is743Ready;
            }
            set
            {
                this.is743Ready = value;
                NotifyPropertyChanged(is743ReadyChangeArgs);
            }
        }

        public bool Is751Ready
        {
            get
            {
                return this.is751Ready;
            }
            set
            {
                this.is751Ready = value;
                NotifyPropertyChanged(is751ReadyChangeArgs);
            }
        }

        public bool Is994Ready
        {
            get
            {
                return this.is994Ready;
            }
            set
            {
                this.is994Ready = value;
                NotifyPropertyChanged(is994ReadyChangeArgs);
            }
        }

        public bool Is1033Ready
        {
            get
            {
                return this.is1033Ready;
            }
            set
            {
                this.is1033Ready = value;
                NotifyPropertyChanged(is1033ReadyChangeArgs);
            }
        }

        public bool Is1040Ready
        {
            get
            {
                return this.is1040Ready;
            }
            set
            {
                this.is1040Ready = value;
                NotifyPropertyChanged(is1040ReadyChangeArgs);
            }
        }

        /// <summary>
        /// Many properties here read and write through Settings, including the regions, screen
        /// rotation, power mode and LED status, so it must be assigned before those are bound or
        /// device events arrive. Replacing the object notifies only this property, not the region
        /// or rotation properties that read through it.
        /// </summary>
        public SettingsModel Settings
        {
            get
            {
                return this.settings;
            }
            set
            {
                this.settings = value;
                NotifyPropertyChanged(settingsChangeArgs);
            }
        }

        public bool TestInProgress
        {
            get
            {
                return this.testInProgress;
            }
            set
            {
                this.testInProgress = value;
                NotifyPropertyChanged(testInProgressChangeArgs);
            }
        }

        public string SerialNumber
        {
            get
            {
                return this.serialNumber;
            }
            set
            {
                this.serialNumber = value;
                NotifyPropertyChanged(serialNumberChangeArgs);
            }
        }

        public string InfoPopupMessage
        {
            get
            {
                return this.infoPopupMessage;
            }
            set
            {
                this.infoPopupMessage = value;
                NotifyPropertyChanged(infoPopupMessageChangeArgs);
            }
        }

        public string CMName
        {
            get
            {
                return this.cmName;
            }
            set
            {
                this.cmName = value; 
                NotifyPropertyChanged(cmNameChangeArgs);
            }
        }

        public string CMSerial
        {
            get
            {
                return this.cmSerial;
            }
            set
            {
                this.cmSerial = value;
                NotifyPropertyChanged(cmSerialChangeArgs);
            }
        }

        /// <summary>
        /// The setter keeps the value as given, and the getter trims surrounding whitespace on
        /// every read, so padded device strings display without spaces. DeviceRemoved assigns a
        /// not-found text here and to DeviceName.
        /// </summary>
        public string DeviceRev
        {
            get
            {
                return this.deviceRev.Trim();
            }
            set
            {
                this.deviceRev = value;
                NotifyPropertyChanged(deviceRevChangeArgs);
            }
        }

        public string DeviceSerial
        {
            get
            {
                return this.deviceSerial.Trim();
            }
            set
            {
                this.deviceSerial = value;
                NotifyPropertyChanged(deviceSerialChangeArgs);
            }
        }

        public string DeviceName
        {
            get
            {
                return this.deviceName;
            }
            set
            {
                this.deviceName = value;
                NotifyPropertyChanged(deviceNameChangeArgs);
            }
        }

        public UpgradeViewModel Upgrade
        {
            get
            {
                return this.upgradeVM;
            }
            set
            {
                this.upgradeVM = value;
                NotifyPropertyChanged(upgradeChangeArgs);
            }
        }

        /// <summary>
        /// Reads straight through Upgrade, so Upgrade must be assigned before this is bound. No
        /// change notification is raised from here.
        /// </summary>
        public string DeviceModeString
        {
            get 
            { 
                return Upgrade.DeviceModeString; 
            }
            set
            {
            }
        }

        /// <summary>
        /// This property determines the showing of the diagnostic view
        /// </summary> 
        public ConfigurationViewMode ConfigurationViewMode 
        {
            get
            {
                return this.configurationViewMode;
            }
            set
            {
                // Nothing happens for the mode already in effect. Switching to Advanced first
                // sends the current Settings and DeviceDetected through the Cinch mediator so
                // listeners start with current data, then shows the diagnostic view. Expert only
                // shows it, and Beginner hides it. The DiagnosticView key that
                // ViewAwareStatusService_ViewLoaded applies later can override this choice.
                if (value != this.configurationViewMode)
                {
                    this.configurationViewMode = value;
                    if (this.configurationViewMode == MTDiagnosticTool.ConfigurationViewMode.Advanced)
                    {
                        Mediator.Instance.NotifyColleagues<SettingsModel>("UpdateWizardConfigurationDataMessage", this.Settings);
                        Mediator.Instance.NotifyColleagues<bool>("DeviceDetectedMessage", this.DeviceDetected);
                        DiagnosticViewEnabled = true;
                    }
                    if (this.configurationViewMode == MTDiagnosticTool.ConfigurationViewMode.Expert)
                    {
                        DiagnosticViewEnabled = true;
                    }
                    if (this.configurationViewMode == MTDiagnosticTool.ConfigurationViewMode.Beginner)
                    {
                        DiagnosticViewEnabled = false;
                    }
                    NotifyPropertyChanged(configurationViewModeChangeArgs);
                }
            }
        }


        public DrawColorMode DrawColorMode
        {
            get
            {
                return this.drawColorMode;
            }
            set
            {
                // Works like AdminUsb: a change is saved under the DrawColorMode key as the enum's
                // name, the section is refreshed, listeners are notified, and the draw control
                // gets the full flag set. ViewAwareStatusService_ViewLoaded parses that same name
                // back, so the stored text round-trips only while the enum member keeps its name.
                if (value != drawColorMode)
                {
                    drawColorMode = value;
                    // Open App.Config of executable
                    System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    // Add an Application Setting.
                    config.AppSettings.Settings["DrawColorMode"].Value = drawColorMode.ToString();

                    // Save the configuration file.
                    config.Save(ConfigurationSaveMode.Modified);


                    ConfigurationManager.RefreshSection("appSettings");
                    NotifyPropertyChanged(drawColorModeChangeArgs);
                    this.AlertDrawControl(thicknessEnabled, stylusEnabled, drawColorMode, drawMode);
                }
            }
        }

        public DrawMode DrawMode
        {
            get
            {
                return this.drawMode;
            }
            set
            {
                // Mirrors DrawColorMode, using the DrawMode key. The touch handlers compare this
                // value with DrawMode.Windowed on every packet, so a change applies from the next
                // touch.
                if (value != drawMode)
                {
                    drawMode = value;
                    // Open App.Config of executable
                    System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    // Add an Application Setting.
                    config.AppSettings.Settings["DrawMode"].Value = drawMode.ToString();

                    // Save the configuration file.
                    config.Save(ConfigurationSaveMode.Modified);


                    ConfigurationManager.RefreshSection("appSettings");
                    NotifyPropertyChanged(drawModeChangeArgs);
                    this.AlertDrawControl(thicknessEnabled, stylusEnabled, drawColorMode, drawMode);
                }
            }
        }

        /// <summary>
        /// These are read-only views of the five test view models.
        /// ViewAwareStatusService_ViewLoaded copies those that are not hidden into Tests in this
        /// order: version, configuration, visibility, tap, draw.
        /// </summary>
        public ITest TestVersionVM
        {
            get
            {
                return testVersionVM;
            }
        }

        public ITest TestConfigurationVM
        {
            get
            {
                return testConfigurationVM;
            }
        }

        public TestVisibilityViewModel TestVisibilityVM
        {
            get
            {
                return testVisibilityVM;
            }
        }

        public ITest TestTapVM
        {
            get
            {
                return testTapVM;
            }
        }

        public ITest TestDrawVM
        {
            get
            {
                return testDrawVM;
            }
        }

        /// <summary>
        /// An observable collection of <see cref="StatusModel"/> instances for set messages
        /// </summary>
        public ObservableCollection<StatusModel> SetStatus
        {
            get
            {
                return this.setStatus;
            }
            set
            {
                this.setStatus = value;
                NotifyPropertyChanged(setStatusChangeArgs);
            }
        }

        /// <summary>
        /// An observable collection of <see cref="StatusModel"/> instances for get messages
        /// </summary>
        public ObservableCollection<StatusModel> GetStatus
        {
            get
            {
                return this.getStatus;
            }
            set
            {
                this.getStatus = value;
                NotifyPropertyChanged(getStatusChangeArgs);
            }
        }

        /// <summary>
        /// SetupDataChanged hands the current sensor bar dictionary to every test in this
        /// collection. A test added later gets the bars only at the next setup.
        /// </summary>
        public ObservableCollection<ITest> Tests
        {
            get
            {
                return this.tests;
            }
            set
            {
                this.tests = value;
                NotifyPropertyChanged(testsChangeArgs);
            }
        }

        /// <summary>
        /// The currently selected (visible) tab item
        /// </summary>
        public int CurrentTabitem
        {
            get
            {
                return this.currentTabitem;
            }
            set
            {
                // While the DFU library reports its device busy, the new index is dropped. The old
                // value is announced again so the bound tab control returns to it, and commands
                // are told to re-query whether they can run.
                if (TelreroDFU.Instance.Device.Busy)
                {
                    this.NotifyPropertyChanged(currentTabitemChangeArgs);
                    CommandManager.InvalidateRequerySuggested();
                    return;
                }

                // The tab index is cast straight to OperatingMode, so the tab order must match the
                // enum's numeric values. Example: index 2 selects whichever mode has the value 2.
                this.currentTabitem = value;
                ViewMode = (OperatingMode)currentTabitem;
                SetActiveTab(ViewMode);
                NotifyPropertyChanged(currentTabitemChangeArgs);
            }
        }

        /// <summary>
        /// A count of the completed tests
        /// </summary>
        public int CompletedTests
        {
            get
            {
                return this.completedTests;
            }
            set
            {
                this.completedTests = value;
                NotifyPropertyChanged(completedTestsChangeArgs);
            }
        }

        /// <summary>
        /// The mode of operation of the view model; determines the displayed Control
        /// </summary>
        public OperatingMode ViewMode
        {
            get
            {
                return this.viewMode;
            }
            set
            {
                this.viewMode = value;
                NotifyPropertyChanged(viewModeChangeArgs);
            }
        }

        /// <summary>
        /// Every device handler that touches view state marshals through the dispatcher field, so
        /// it must be set before the events subscribed in ViewAwareStatusService_ViewLoaded can
        /// fire.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get
            {
                return this.dispatcher;
            }
            set
            {
                this.dispatcher = value;
                NotifyPropertyChanged(dispatcherChangeArgs);
            }
        }

        /// <summary>
        /// Holds all the LED LabelIDs on the device 
        /// </summary>
        public List<string> LedIds
        {
            get
            {
                return this.ledIds;
            }
            set
            {
                this.ledIds = value;
                NotifyPropertyChanged(ledIdsChangeArgs);
            }
        }

        public Telrero.USBLib.Configuration SetupConfiguration
        {
            get
            {
                return this.setupConfiguration;
            }
            set
            {
                this.setupConfiguration = value;
                NotifyPropertyChanged(setupConfigurationChangeArgs);
            }
        }

        /// <summary>
        /// Keyed by sensor bar id. SensorRevChanged, SensorStatusChanged and CameraDataChanged look
        /// bars up here and skip ids that are not present.
        /// </summary>
        public Dictionary<int, SensorBarViewModel> SensorBars
        {
            get
            {
                return this.sensorBars;
            }
            set
            {
                this.sensorBars = value;
                NotifyPropertyChanged(sensorBarsChangeArgs);
            }
        }

        public List<LedBarViewModel> LedBars
        {
            get
            {
                return this.ledBars;
            }
            set
            {
                this.ledBars = value;
                NotifyPropertyChanged(ledBarsChangeArgs);
            }
        }

        /// <summary>
        /// Also notifies IsaCameraSelected, because that property is derived from this field and
        /// has no setter of its own.
        /// </summary>
        public CameraViewModel SelectedCamera
        {
            get
            {
                return this.selectedCamera;
            }

            set
            {
                this.selectedCamera = value;
                NotifyPropertyChanged(selectedCameraChangeArgs);
                NotifyPropertyChanged(isACameraSelectedChangeArgs);
            }
        }

        public bool IsaCameraSelected
        {
            get
            {
                return this.selectedCamera != null;
            }
        }

        public List<Camera> CameraConfiguration
        {
            get
            {
                return this.cameraConfiguration;
            }

            set
            {
                this.cameraConfiguration = value;
                NotifyPropertyChanged(cameraConfigurationChangeArgs);
            }
        }

        public ObservableCollection<string> ProfileList
        {
            get
            {
                return this.profileList;
            }

            set
            {
                this.profileList = value;
                NotifyPropertyChanged(profileListChangeArgs);
            }
        }
        #endregion

        #region Settings panels, regions and COM1
        /// <summary>
        /// The settings workspaces. SelectedSettingsTab indexes this collection to find the power
        /// options page by its ViewLookupKey.
        /// </summary>
        public ObservableCollection<WorkspaceData> Views
        {
            get
            {
                return this.views;
            }
            set
            {
                this.views = value;
                NotifyPropertyChanged(viewsChangeArgs);
            }
        }

        public int CurrentPage
        {
            get
            {
                return this.currentPage;
            }
            set
            {
                this.currentPage = value;
                NotifyPropertyChanged(currentPageChangeArgs);
            }
        }

        public bool IsHomePage
        {
            get
            {
                return this.isHomePage;
            }
            set
            {
                this.isHomePage = value;
                NotifyPropertyChanged(isHomePageChangeArgs);
            }
        }

        /// <summary>
        /// These IsOpen flags are plain notifying booleans; each setter raises only its own change
        /// event.
        /// </summary>
        public bool StylusPipeIsOpen
        {
            get
            {
                return this.stylusPipeIsOpen;
            }
            set
            {
                this.stylusPipeIsOpen = value;
                NotifyPropertyChanged(stylusPipeIsOpenChangeArgs);
            }
        }

        public bool StylusIsOpen
        {
            get
            {
                return this.stylusIsOpen;
            }
            set
            {
                this.stylusIsOpen = value;
                NotifyPropertyChanged(stylusIsOpenChangeArgs);
            }
        }

        public bool MouseIsOpen
        {
            get
            {
                return this.mouseIsOpen;
            }
            set
            {
                this.mouseIsOpen = value;
                NotifyPropertyChanged(mouseIsOpenChangeArgs);
            }
        }

        public bool ShadowIsOpen
        {
            get
            {
                return this.shadowIsOpen;
            }
            set
            {
                this.shadowIsOpen = value;
                NotifyPropertyChanged(shadowIsOpenChangeArgs);
            }
        }

        public bool DeadbandIsOpen
        {
            get
            {
                return this.deadbandIsOpen;
            }
            set
            {
                this.deadbandIsOpen = value;
                NotifyPropertyChanged(deadbandIsOpenChangeArgs);
            }
        }

        public bool MotionFiltersIsOpen
        {
            get
            {
                return this.motionFiltersIsOpen;
            }
            set
            {
                this.motionFiltersIsOpen = value;
                NotifyPropertyChanged(motionFiltersIsOpenChangeArgs);
            }
        }

        public bool NewTouchDelayIsOpen
        {
            get
            {
                return this.newTouchDelayIsOpen;
            }
            set
            {
                this.newTouchDelayIsOpen = value;
                NotifyPropertyChanged(newTouchDelayIsOpenChangeArgs);
            }
        }

        public bool USBBootDelayIsOpen
        {
            get
            {
                return this.usbBootDelayIsOpen;
            }
            set
            {
                this.usbBootDelayIsOpen = value;
                NotifyPropertyChanged(usbBootDelayIsOpenChangeArgs);
            }
        }

        public bool OperatingSystemIsOpen
        {
            get
            {
                return this.operatingSystemIsOpen;
            }
            set
            {
                this.operatingSystemIsOpen = value;
                NotifyPropertyChanged(operatingSystemIsOpenChangeArgs);
            }
        }

        public bool MultiTouchIsOpen
        {
            get
            {
                return this.multiTouchIsOpen;
            }
            set
            {
                this.multiTouchIsOpen = value;
                NotifyPropertyChanged(multiTouchIsOpenChangeArgs);
            }
        }

        public bool ScreenOrientationIsOpen
        {
            get
            {
                return this.screenOrientationIsOpen;
            }
            set
            {
                this.screenOrientationIsOpen = value;
                NotifyPropertyChanged(screenOrientationIsOpenChangeArgs);
            }
        }

        /// <summary>
        /// Derived from Settings.ScreenRotation on each read and has no notification of its own, so
        /// a binding refreshes only when something raises this property's name.
        /// </summary>
        public string ScreenOrientationDescription
        {
            get
            {
                return Settings.ScreenRotation.GetDescription();
            }
        }

        public string SaveSettingButtonText
        {
            get
            {
                return this.saveSettingButtonText;
            }
            set
            {
                this.saveSettingButtonText = value;
                NotifyPropertyChanged(saveSettingButtonTextChangeArgs);
            }
        }

        /// <summary>
        /// Read only when auto-save starts, where it becomes the timer interval in milliseconds.
        /// Changing it while auto-save runs has no effect until auto-save is switched off and on
        /// again.
        /// </summary>
        public int SaveSettingsSpeed
        {
            get
            {
                return this.saveSettingsSpeed;
            }
            set
            {
                this.saveSettingsSpeed = value;
                NotifyPropertyChanged(saveSettingsSpeedChangeArgs);
            }
        }

        public int SaveSettingsErrors
        {
            get
            {
                return this.saveSettingsErrors;
            }
            set
            {
                this.saveSettingsErrors = value;
                NotifyPropertyChanged(saveSettingsErrorsChangeArgs);
            }
        }

        public int SaveSettingsCount
        {
            get
            {
                return this.saveSettingsCount;
            }
            set
            {
                this.saveSettingsCount = value;
                NotifyPropertyChanged(saveSettingsCountChangeArgs);
            }
        }

        public bool AutoSaveSettingsIsRunning
        {
            get
            {
                return this.autoSaveSettingsIsRunning;
            }
            set
            {
                this.autoSaveSettingsIsRunning = value;
                NotifyPropertyChanged(autoSaveSettingsIsRunningChangeArgs);
            }
        }

        /// <summary>
        /// Starting the auto-save saves the settings to the device every SaveSettingsSpeed
        /// milliseconds until it is stopped; SaveSettingsCount counts the saves.
        /// </summary>
        public bool AutoSaveSettings
        {
            // Reports the timer's own IsEnabled rather than a stored field.
            get
            {
                return this.autoSaveTimer.IsEnabled;
            }
            set
            {
                // The handler is removed and the timer stopped on every assignment. Starting twice
                // therefore never leaves two Tick handlers attached, and false always ends with
                // the timer stopped.
                this.autoSaveTimer.Tick -= OnAutoSaveTimerTick;
                this.autoSaveTimer.Stop();
                if (value)
                {
                    // The counters reset at each start, and the interval is taken from
                    // SaveSettingsSpeed at this moment. Example: with SaveSettingsSpeed at 250,
                    // the timer ticks four times a second.
                    this.SaveSettingsCount = 0;
                    this.SaveSettingsErrors = 0;
                    this.autoSaveTimer.Interval = TimeSpan.FromMilliseconds(this.SaveSettingsSpeed);
                    this.autoSaveTimer.Tick += OnAutoSaveTimerTick;
                    this.autoSaveTimer.Start();
                }
                this.AutoSaveSettingsIsRunning = value;
                // The button label names the action the next press takes: STOP while running,
                // START otherwise.
                this.SaveSettingButtonText = value ? "STOP" : "START";
                NotifyPropertyChanged(autoSaveSettingsChangeArgs);
            }
        }

        /// <summary>
        /// Region n reads and writes element n−1 of Settings.RegionEnabled, so the array needs at
        /// least four entries. Changes go straight into the settings object, and only this
        /// property's change event is raised.
        /// </summary>
        public bool RegionEnabled1
        {
            get
            {
                return Settings.RegionEnabled[0];
            }
            set
            {
                Settings.RegionEnabled[0] = value;
                NotifyPropertyChanged(regionEnabled1ChangeArgs);
            }
        }

        /// <summary>
        /// Each region's mask array in Settings.RegionMask1 to RegionMask4 uses the same layout:
        /// index 0 top, 1 bottom, 2 left, 3 right.
        /// </summary>
        public double RegionMaskTop1
        {
            get
            {
                return Settings.RegionMask1[0];
            }
            set
            {
                Settings.RegionMask1[0] = value;
                NotifyPropertyChanged(regionMaskTop1ChangeArgs);
            }
        }

        public double RegionMaskBottom1
        {
            get
            {
                return Settings.RegionMask1[1];
            }
            set
            {
                Settings.RegionMask1[1] = value;
                NotifyPropertyChanged(regionMaskBottom1ChangeArgs);
            }
        }

        public double RegionMaskLeft1
        {
            get
            {
                return Settings.RegionMask1[2];
            }
            set
            {
                Settings.RegionMask1[2] = value;
                NotifyPropertyChanged(regionMaskLeft1ChangeArgs);
            }
        }

        public double RegionMaskRight1
        {
            get
            {
                return Settings.RegionMask1[3];
            }
            set
            {
                Settings.RegionMask1[3] = value;
                NotifyPropertyChanged(regionMaskRight1ChangeArgs);
            }
        }

        /// <summary>
        /// The RegionRect values live in this class's own fields, not in Settings, so they are not
        /// carried with the settings object.
        /// </summary>
        public double RegionRectLeft1
        {
            get
            {
                return this.regionRectLeft1;
            }
            set
            {
                this.regionRectLeft1 = value;
                NotifyPropertyChanged(regionRectLeft1ChangeArgs);
            }
        }

        public double RegionRectTop1
        {
            get
            {
                return this.regionRectTop1;
            }
            set
            {
                this.regionRectTop1 = value;
                NotifyPropertyChanged(regionRectTop1ChangeArgs);
            }
        }

        public double RegionRectWidth1
        {
            get
            {
                return this.regionRectWidth1;
            }
            set
            {
                this.regionRectWidth1 = value;
                NotifyPropertyChanged(regionRectWidth1ChangeArgs);
            }
        }

        public double RegionRectHeight1
        {
            get
            {
                return this.regionRectHeight1;
            }
            set
            {
                this.regionRectHeight1 = value;
                NotifyPropertyChanged(regionRectHeight1ChangeArgs);
            }
        }

        public bool RegionEnabled2
        {
            get
            {
                return Settings.RegionEnabled[1];
            }
            set
            {
                Settings.RegionEnabled[1] = value;
                NotifyPropertyChanged(regionEnabled2ChangeArgs);
            }
        }

        public double RegionMaskTop2
        {
            get
            {
                return Settings.RegionMask2[0];
            }
            set
            {
                Settings.RegionMask2[0] = value;
                NotifyPropertyChanged(regionMaskTop2ChangeArgs);
            }
        }

        public double RegionMaskBottom2
        {
            get
            {
                return Settings.RegionMask2[1];
            }
            set
            {
                Settings.RegionMask2[1] = value;
                NotifyPropertyChanged(regionMaskBottom2ChangeArgs);
            }
        }

        public double RegionMaskLeft2
        {
            get
            {
                return Settings.RegionMask2[2];
            }
            set
            {
                Settings.RegionMask2[2] = value;
                NotifyPropertyChanged(regionMaskLeft2ChangeArgs);
            }
        }

        public double RegionMaskRight2
        {
            get
            {
                return Settings.RegionMask2[3];
            }
            set
            {
                Settings.RegionMask2[3] = value;
                NotifyPropertyChanged(regionMaskRight2ChangeArgs);
            }
        }

        public double RegionRectLeft2
        {
            get
            {
                return this.regionRectLeft2;
            }
            set
            {
                this.regionRectLeft2 = value;
                NotifyPropertyChanged(regionRectLeft2ChangeArgs);
            }
        }

        public double RegionRectTop2
        {
            get
            {
                return this.regionRectTop2;
            }
            set
            {
                this.regionRectTop2 = value;
                NotifyPropertyChanged(regionRectTop2ChangeArgs);
            }
        }

        public double RegionRectWidth2
        {
            get
            {
                return this.regionRectWidth2;
            }
            set
            {
                this.regionRectWidth2 = value;
                NotifyPropertyChanged(regionRectWidth2ChangeArgs);
            }
        }

        public double RegionRectHeight2
        {
            get
            {
                return this.regionRectHeight2;
            }
            set
            {
                this.regionRectHeight2 = value;
                NotifyPropertyChanged(regionRectHeight2ChangeArgs);
            }
        }

        public bool RegionEnabled3
        {
            get
            {
                return Settings.RegionEnabled[2];
            }
            set
            {
                Settings.RegionEnabled[2] = value;
                NotifyPropertyChanged(regionEnabled3ChangeArgs);
            }
        }

        public double RegionMaskTop3
        {
            get
            {
                return Settings.RegionMask3[0];
            }
            set
            {
                Settings.RegionMask3[0] = value;
                NotifyPropertyChanged(regionMaskTop3ChangeArgs);
            }
        }

        public double RegionMaskBottom3
        {
            get
            {
                return Settings.RegionMask3[1];
            }
            set
            {
                Settings.RegionMask3[1] = value;
                NotifyPropertyChanged(regionMaskBottom3ChangeArgs);
            }
        }

        public double RegionMaskLeft3
        {
            get
            {
                return Settings.RegionMask3[2];
            }
            set
            {
                Settings.RegionMask3[2] = value;
                NotifyPropertyChanged(regionMaskLeft3ChangeArgs);
            }
        }

        public double RegionMaskRight3
        {
            get
            {
                return Settings.RegionMask3[3];
            }
            set
            {
                Settings.RegionMask3[3] = value;
                NotifyPropertyChanged(regionMaskRight3ChangeArgs);
            }
        }

        public double RegionRectLeft3
        {
            get
            {
                return this.regionRectLeft3;
            }
            set
            {
                this.regionRectLeft3 = value;
                NotifyPropertyChanged(regionRectLeft3ChangeArgs);
            }
        }

        public double RegionRectTop3
        {
            get
            {
                return this.regionRectTop3;
            }
            set
            {
                this.regionRectTop3 = value;
                NotifyPropertyChanged(regionRectTop3ChangeArgs);
            }
        }

        public double RegionRectWidth3
        {
            get
            {
                return this.regionRectWidth3;
            }
            set
            {
                this.regionRectWidth3 = value;
                NotifyPropertyChanged(regionRectWidth3ChangeArgs);
            }
        }

        public double RegionRectHeight3
        {
            get
            {
                return this.regionRectHeight3;
            }
            set
            {
                this.regionRectHeight3 = value;
                NotifyPropertyChanged(regionRectHeight3ChangeArgs);
            }
        }

        public bool RegionEnabled4
        {
            get
            {
                return Settings.RegionEnabled[3];
            }
            set
            {
                Settings.RegionEnabled[3] = value;
                NotifyPropertyChanged(regionEnabled4ChangeArgs);
            }
        }

        public double RegionMaskTop4
        {
            get
            {
                return Settings.RegionMask4[0];
            }
            set
            {
                Settings.RegionMask4[0] = value;
                NotifyPropertyChanged(regionMaskTop4ChangeArgs);
            }
        }

        public double RegionMaskBottom4
        {
            get
            {
                return Settings.RegionMask4[1];
            }
            set
            {
                Settings.RegionMask4[1] = value;
                NotifyPropertyChanged(regionMaskBottom4ChangeArgs);
            }
        }

        public double RegionMaskLeft4
        {
            get
            {
                return Settings.RegionMask4[2];
            }
            set
            {
                Settings.RegionMask4[2] = value;
                NotifyPropertyChanged(regionMaskLeft4ChangeArgs);
            }
        }

        public double RegionMaskRight4
        {
            get
            {
                return Settings.RegionMask4[3];
            }
            set
            {
                Settings.RegionMask4[3] = value;
                NotifyPropertyChanged(regionMaskRight4ChangeArgs);
            }
        }

        public double RegionRectLeft4
        {
            get
            {
                return this.regionRectLeft4;
            }
            set
            {
                this.regionRectLeft4 = value;
                NotifyPropertyChanged(regionRectLeft4ChangeArgs);
            }
        }

        public double RegionRectTop4
        {
            get
            {
                return this.regionRectTop4;
            }
            set
            {
                this.regionRectTop4 = value;
                NotifyPropertyChanged(regionRectTop4ChangeArgs);
            }
        }

        public double RegionRectWidth4
        {
            get
            {
                return this.regionRectWidth4;
            }
            set
            {
                this.regionRectWidth4 = value;
                NotifyPropertyChanged(regionRectWidth4ChangeArgs);
            }
        }

        public double RegionRectHeight4
        {
            get
            {
                return this.regionRectHeight4;
            }
            set
            {
                this.regionRectHeight4 = value;
                NotifyPropertyChanged(regionRectHeight4ChangeArgs);
            }
        }

        /// <summary>
        /// The COM1 serial values are held in local fields with no range checks here. Data bits and
        /// stop bits accept any byte from 0 to 255.
        /// </summary>
        public ObservableCollection<uint> Com1BaudRates
        {
            get
            {
                return this.com1BaudRates;
            }
            set
            {
                this.com1BaudRates = value;
                NotifyPropertyChanged(com1BaudRatesChangeArgs);
            }
        }

        public byte Com1DataBits
        {
            get
            {
                return this.com1DataBits;
            }
            set
            {
                this.com1DataBits = value;
                NotifyPropertyChanged(com1DataBitsChangeArgs);
            }
        }

        public byte Com1StopBits
        {
            get
            {
                return this.com1StopBits;
            }
            set
            {
                this.com1StopBits = value;
                NotifyPropertyChanged(com1StopBitsChangeArgs);
            }
        }

        public uint Com1BaudRate
        {
            get
            {
                return this.com1BaudRate;
            }
            set
            {
                this.com1BaudRate = value;
                NotifyPropertyChanged(com1BaudRateChangeArgs);
            }
        }

        public Telrero.USBLib.Parity Com1Parity
        {
            get
            {
                return this.com1Parity;
            }
            set
            {
                this.com1Parity = value;
                NotifyPropertyChanged(com1ParityChangeArgs);
            }
        }

        public bool Com1UsbMirrorTouchIsChecked
        {
            get
            {
                return this.com1UsbMirrorTouchIsChecked;
            }
            set
            {
                this.com1UsbMirrorTouchIsChecked = value;
                NotifyPropertyChanged(com1UsbMirrorTouchIsCheckedChangeArgs);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Switches to the view belonging to the given mode
        /// </summary>
        private void SetActiveTab(OperatingMode mode)
        {
            // Entering or leaving the upgrade view must be reported to the DFU library
            if (mode == OperatingMode.Upgrade || viewModeOld == OperatingMode.Upgrade)
            {
                TelreroDFU.Instance.OnSelectedUpgradeMode(mode == OperatingMode.Upgrade);
            }
            // viewModeOld is updated before the switch so the next call can tell whether it is
            // leaving the upgrade view. Example: Upgrade followed by Test calls
            // OnSelectedUpgradeMode(false), while Diagnostic followed by Test makes no DFU call.
            viewModeOld = mode;

            // Each case runs the matching view command with true; a mode without a case changes
            // nothing here.
            switch (mode)
            {
                case OperatingMode.Diagnostic:
                    DiagnosticViewCommand.Execute(true);
                    break;
                case OperatingMode.Configuration:
                    SettingsViewCommand.Execute(true);
                    break;
                case OperatingMode.Test:
                    TestViewCommand.Execute(true);
                    break;
                case OperatingMode.Upgrade:
                    UpgradeViewCommand.Execute(true);
                    break;
            }
        }

        /// <summary>
        /// Detaches the setup timer's Tick handler and closes the USB device when the view unloads.
        /// </summary>
        private void ViewAwareStatusService_ViewUnLoaded()
        {
            this.setupTimer.Tick -= OnSetupTimerTick;
            TelreroUSB.Instance.CloseDevice();
        }

        /// <summary>
        /// Runs once the view has loaded. It subscribes to the USB library's events, prepares the
        /// setup timer, lists the visible tests, applies App.config preferences, selects the
        /// starting tab, starts the connect timer and loads the stencil images. The order matters:
        /// the draw preferences are applied before AlertDrawControl, and setting CurrentTabitem
        /// executes view commands that must exist by then.
        /// </summary>
        private void ViewAwareStatusService_ViewLoaded()
        {
            // Device events
            TelreroUSB.Instance.DeviceRemoved += DeviceRemoved;
            TelreroUSB.Instance.TouchDownEvent += TouchDown;
            TelreroUSB.Instance.TouchMoveEvent += TouchMove;
            TelreroUSB.Instance.TouchUpEvent += TouchUp;
            TelreroUSB.Instance.ShapeMoveEvent += ShapeMove;
            TelreroUSB.Instance.ShapeUpEvent += ShapeUp;
            TelreroUSB.Instance.PhysicalSizeChanged += PhysicalSizeChanged;
            TelreroUSB.Instance.SetupChanged += SetupDataChanged;
            TelreroUSB.Instance.RevisionNumberChanged += SensorRevChanged;
            TelreroUSB.Instance.CameraSetupChanged += CameraDataChanged;
            TelreroUSB.Instance.SensorStatusChanged += SensorStatusChanged;
            TelreroUSB.Instance.CalibrationStatusChanged += CalibrationStatusChanged;
            TelreroUSB.Instance.RunWorkerCompleted += RunWorkerCompleted;
            TelreroUSB.Instance.WriteAcknowledge += OnWriteAcknowledge;
            TelreroUSB.Instance.ReadAcknowledge += OnReadAcknowledge;

            // The setup timer gets a five-second interval and its handler here, but this method
            // does not start it.
            this.setupTimer.Interval = TimeSpan.FromMilliseconds(5000);
            this.setupTimer.Tick += OnSetupTimerTick;

            // Only the visible tests are listed
            foreach (ITest test in new ITest[] { testVersionVM, testConfigurationVM, testVisibilityVM, testTapVM, testDrawVM })
            {
                // Tests whose State is Hidden are left out of Tests, so later loops over Tests,
                // such as the one in SetupDataChanged, never reach them.
                if (test.State != TestState.Hidden)
                {
                    Tests.Add(test);
                }
            }

            // Read the stored preferences from App.Config
            string configurationViewModeSetting = ConfigurationManager.AppSettings.Get("ConfigurationViewMode");
            // Enum.IsDefined with a string matches member names exactly, including case, so an
            // unknown or differently cased value keeps the current mode. The assignment goes
            // through the setter, so Advanced also sends its mediator messages.
            if (Enum.IsDefined(typeof(ConfigurationViewMode), configurationViewModeSetting))
            {
                this.ConfigurationViewMode = (ConfigurationViewMode)Enum.Parse(typeof(ConfigurationViewMode), configurationViewModeSetting);
            }

            bool enabled;
            // bool.TryParse accepts True or False in any letter case; any other text leaves CMMode
            // unchanged.
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("CMMode"), out enabled))
            {
                CMMode = enabled;
            }
            CMName = ConfigurationManager.AppSettings.Get("CMName");
            CMSerial = ConfigurationManager.AppSettings.Get("CMSerial");

            // The start mode falls back to the current ViewMode when StartMode is not an
            // OperatingMode name. It is applied only after the draw and USB preferences.
            OperatingMode startMode = ViewMode;
            string startModeSetting = ConfigurationManager.AppSettings.Get("StartMode");
            if (Enum.IsDefined(typeof(OperatingMode), startModeSetting))
            {
                startMode = (OperatingMode)Enum.Parse(typeof(OperatingMode), startModeSetting);
            }

            // Going through the DrawColorMode and DrawMode setters writes the value back to
            // App.config whenever it differs from the field, and updates the draw control.
            string drawColorModeSetting = ConfigurationManager.AppSettings.Get("DrawColorMode");
            if (Enum.IsDefined(typeof(DrawColorMode), drawColorModeSetting))
            {
                this.DrawColorMode = (DrawColorMode)Enum.Parse(typeof(DrawColorMode), drawColorModeSetting);
            }

            string drawModeSetting = ConfigurationManager.AppSettings.Get("DrawMode");
            if (Enum.IsDefined(typeof(DrawMode), drawModeSetting))
            {
                this.DrawMode = (DrawMode)Enum.Parse(typeof(DrawMode), drawModeSetting);
            }

            if (bool.TryParse(ConfigurationManager.AppSettings.Get("AdminUsb"), out enabled))
            {
                AdminUsb = enabled;
            }

            // Called explicitly so the draw control gets the flags even when neither draw setting
            // changed and both setters returned early.
            this.AlertDrawControl(thicknessEnabled, stylusEnabled, drawColorMode, drawMode);

            // ColorConverter parses the LEDFailColor text, such as a named colour or a #AARRGGBB
            // value. The resulting brush is handed to LedVisibilityValueConverter's static
            // property so the converter uses the same brush.
            LedFailColor = (Color)ColorConverter.ConvertFromString(ConfigurationManager.AppSettings.Get("LEDFailColor"));
            LedVisibilityValueConverter.LedFailColorBrush = LedFailColorBrush;

            // Assigning CurrentTabitem runs SetActiveTab, which executes the view command for the
            // start mode. If the DFU device is busy, the tab is not changed.
            ViewMode = startMode;
            CurrentTabitem = (int)ViewMode;

            // Which views are available
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("DiagnosticView"), out enabled))
            {
                // These keys are read after ConfigurationViewMode has been applied, so a valid
                // DiagnosticView key decides the diagnostic view's availability.
                DiagnosticViewEnabled = enabled;
            }
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("SettingsView"), out enabled))
            {
                SettingsViewEnabled = enabled;
            }
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("TestView"), out enabled))
            {
                TestViewEnabled = enabled;
            }
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("UpgradeView"), out enabled))
            {
                UpgradeViewEnabled = enabled;
            }
            if (bool.TryParse(ConfigurationManager.AppSettings.Get("WizardView"), out enabled))
            {
                WizardViewEnabled = enabled;
            }

            // Keep trying to connect to the device
            this.connectTimer = new DispatcherTimer();
            // The connect timer ticks every 500 ms. Each tick tries to open the device until
            // ConnectToTelreroUSB stops the timer, and DeviceRemoved starts it again.
            this.connectTimer.Interval = TimeSpan.FromMilliseconds(500);
            this.connectTimer.Tick += OnConnectTimerTick;
            this.connectTimer.Start();

            // Load the stencil images
            this.stencilList = new List<Stencil>();
            // Stencils come from the Templates folder next to the executing assembly; a missing
            // folder leaves the list empty.
            string templatePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\\\Templates\\\\";
            if (Directory.Exists(templatePath))
            {
                List<string> files = Directory.GetFiles(templatePath).ToList();
                foreach (string file in files)
                {
                    string lowerFile = file.ToLower();
                    // A file is taken when its lowercased path contains .jpg or .png anywhere, so
                    // Logo.PNG matches.
                    if (lowerFile.Contains(".jpg") || lowerFile.Contains(".png"))
                    {
                        this.stencilList.Add(new Stencil(file, templatePath));
                    }
                }
            }
            // The list was filled through its field, so the notification is raised here for
            // bindings.
            this.NotifyPropertyChanged(stencilListChangeArgs);
        }

        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ConnectToTelreroUSB();
        }

        private void OnConnectTimerTick(object o, EventArgs e)
        {
            // A tick that arrives while the worker is still running is skipped, so at most one
            // connect attempt runs at a time.
            if (!this.bgWorker.IsBusy)
            {
                this.bgWorker.RunWorkerAsync(null);
            }
        }

        /// <summary>
        /// Runs on the background worker. Once the USB device opens, the DFU library is told. If it
        /// reports a deferred connection, the timer keeps running and later ticks try again;
        /// otherwise the timer stops and ConnectDevice completes the connection.
        /// </summary>
        private void ConnectToTelreroUSB()
        {
            if (TelreroUSB.Instance.OpenDevice())
            {
                TelreroDFU.Instance.DeviceConnected();
                if (TelreroDFU.Instance.Device.DefferedConnection)
                {
                    return;
                }
                this.connectTimer.Stop();
                ConnectDevice();
            }
        }

        #region Device events

        private void DeviceRemoved(object sender, EventArgs e)
        {
            // Pending reads and writes stop, the views are reset and the connect timer looks for
            // the device again.
            this.tokenSource.Cancel();
            // The token source is cancelled on the event's own thread before any UI work, so
            // waiting operations stop even while the dispatcher is busy. The reset itself runs on
            // the dispatcher, and it ends by restarting the connect timer.
            this.dispatcher.InvokeIfRequired(() =>
            {
                this.DeviceDetected = false;
                this.DeviceName = "Device not found";
                this.DeviceRev = "Device not found";
                this.DeviceSerial = "";
                ShowTaskbarIconNotification(false);
                InitVars();
                this.connectTimer.Start();
            });
        }

        private void TouchDown(object sender, TelreroTouchEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // A new contact is recorded under its id in both maps: activeTouches keeps its
                // latest position, and firstTouches keeps the touch as it went down. It is then
                // drawn and, if the stylus calibration is showing, passed to it.
                this.activeTouches[e.Touch.Id] = e.Touch;
                this.firstTouches[e.Touch.Id] = e.Touch;
                if (this.drawControl != null)
                {
                    this.drawControl.DrawPoint(e.Touch, this.DrawMode != DrawMode.Windowed, this.StylusEnabled, this.DrawColorMode);
                }
                if (this.stylusCalibrationVM.IsShowing)
                {
                    this.stylusCalibrationVM.StylusDown(e.Touch);
                }
            });
        }

        private void TouchMove(object sender, TelreroTouchEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                Telrero.USBLib.Touch last;
                // A segment is drawn from the last recorded position of this id to the new one,
                // and the new position is then recorded. A move for an id with no earlier touch is
                // not drawn but is stored, so the next move draws from it. In that case the stylus
                // calibration gets the touch itself as its previous point.
                if (this.activeTouches.TryGetValue(e.Touch.Id, out last) && this.drawControl != null)
                {
                    this.drawControl.Draw(last, e.Touch);
                }
                if (this.stylusCalibrationVM.IsShowing)
                {
                    this.stylusCalibrationVM.StylusMove(e.Touch, last ?? e.Touch, this.DrawMode != DrawMode.Windowed, this.StylusEnabled, this.DrawColorMode);
                }
                this.activeTouches[e.Touch.Id] = e.Touch;
            });
        }

        private void TouchUp(object sender, TelreroTouchEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // The contact is forgotten in both maps, its hover is cleared on the draw control,
                // and the lift is reported to the stylus calibration. Removing an id that is not
                // present does nothing.
                this.activeTouches.Remove(e.Touch.Id);
                this.firstTouches.Remove(e.Touch.Id);
                if (this.drawControl != null)
                {
                    this.drawControl.ClearHover(e.Touch);
                }
                if (this.stylusCalibrationVM.IsShowing)
                {
                    this.stylusCalibrationVM.StylusUp(e.Touch);
                }
            });
        }

        private void ShapeMove(object sender, TelreroShapeEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // Re-raises the library's shape event as this view model's ShapeMoveEvent on the
                // dispatcher; with no subscribers it does nothing.
                if (ShapeMoveEvent != null)
                {
                    ShapeMoveEvent(this, e);
                }
            });
        }

        private void ShapeUp(object sender, TelreroShapeEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                if (ShapeUpEvent != null)
                {
                    ShapeUpEvent(this, e);
                }
            });
        }

        private void PhysicalSizeChanged(object sender, PhysicalSizeChangedEventArgs e)
        {
            // The reported width and height are copied into Settings on the library's thread,
            // without going through the dispatcher.
            Settings.ScreenWidth = e.Width;
            Settings.ScreenHeight = e.Height;
        }

        /// <summary>
        /// A requested setup has arrived: the diagnostic grid is built for it and the tests
        /// waiting for it are told.
        /// </summary>
        private void SetupDataChanged(object sender, SetupChangedEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                this.SetupConfiguration = e.Configuration;
                // ChangeSetup runs before the tests are updated, so each test receives whatever
                // sensorBars holds after ChangeSetup has finished.
                ChangeSetup(Settings.LEDOrientation);
                foreach (ITest test in this.Tests)
                {
                    test.SensorBars = this.sensorBars;
                }
                // The version test gets the raw configuration. The reported-camera set is reset
                // afterwards, which starts the count that CameraDataChanged keeps.
                this.testVersionVM.UpdateSetupConfiguration(e.Configuration);
                // SetupCompleteMessage goes once every active camera has sent its readings.
                this.setupCamerasReported = new HashSet<int>();
            });
        }

        private void SensorRevChanged(object sender, SetupChangedEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // Copies each reported bar's revision number onto its view model. Bars not in
                // sensorBars, such as those before the first setup, are skipped.
                foreach (SensorBar bar in e.Configuration.SensorBars)
                {
                    SensorBarViewModel barVM;
                    if (this.sensorBars.TryGetValue(bar.Id, out barVM))
                    {
                        barVM.RevisionNumber = bar.RevisionNumber;
                    }
                }
            });
        }

        private void SensorStatusChanged(object sender, SetupChangedEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // Casts the raw status value to SensorBarStatus for each known bar; unknown ids
                // are skipped.
                foreach (SensorBar bar in e.Configuration.SensorBars)
                {
                    SensorBarViewModel barVM;
                    if (this.sensorBars.TryGetValue(bar.Id, out barVM))
                    {
                        barVM.Status = (SensorBarStatus)bar.Status;
                    }
                }
            });
        }

        /// <summary>
        /// The LED readings of one camera: camera ids run across the sensor bars, so camera c is
        /// camera c % CamerasPerSensorBar of bar c / CamerasPerSensorBar.
        /// </summary>
        private void CameraDataChanged(object sender, CameraSetupChangedEventArgs e)
        {
            this.dispatcher.InvokeIfRequired(() =>
            {
                // Math.Max keeps the divisor at least 1, so a configuration reporting zero cameras
                // per bar maps each camera id to the bar with the same number instead of dividing
                // by zero. Example: with 4 cameras per bar, camera 9 is camera 1 of bar 2.
                int perBar = Math.Max(1, SetupConfiguration.CamerasPerSensorBar);
                SensorBarViewModel barVM;
                // Readings are dropped when the bar is unknown or when its view model has no
                // camera at that index, for example camera 1 of a bar holding only one camera.
                if (!this.sensorBars.TryGetValue(e.Camera.Id / perBar, out barVM) || e.Camera.Id % perBar >= barVM.Cameras.Count)
                {
                    return;
                }
                CameraViewModel cam = barVM.Cameras[e.Camera.Id % perBar];
                cam.Id = e.Camera.Id;
                cam.Status = CameraStatus.OK;
                // A copy: the read thread replaces the entries of its own dictionary on every packet.
                cam.Leds = new Dictionary<int, Led>(e.Camera.Leds);
                // The cameras map is keyed by the global camera id, not by the index within the
                // bar.
                this.cameras[e.Camera.Id] = cam;
                if (cam.IsSelected)
                {
                    CameraSelectedMessageSink(cam);
                }
                else
                {
                    // The selected camera gets its LEDs' status and band in CameraSelectedMessageSink.
                    if (XMLConfigReader.Instance.SetupConfiguration.SensorBars.Count() == 0)
                    {
                        // The XML configuration is created on first use when it holds no sensor
                        // bars. Each LED's status is computed against the camera with the same id
                        // in that file, and its band is set only when such a camera exists. A
                        // camera missing from the file therefore still gets a status but no band.
                        XMLConfigReader.Instance.CreateConfig();
                    }
                    Camera configFileCam = XMLConfigReader.Instance.SetupConfiguration.GetCameraById(cam.Id);
                    foreach (Led led in cam.Leds.Values)
                    {
                        led.Status = Settings.GetLedStatus(led, configFileCam);
                        if (configFileCam != null)
                        {
                            Settings.SetLedBand(led, configFileCam);
                        }
                    }
                }
                // The set counts distinct camera ids since the last setup, so a repeated id is not
                // counted twice. When the count equals ActiveCameras, the set is cleared to null
                // and SetupCompleteMessage is sent once. Readings that arrive afterwards, or when
                // no setup is pending, send nothing. Example: with 6 active cameras, the sixth
                // distinct id triggers it.
                if (this.setupCamerasReported != null && this.setupCamerasReported.Add(cam.Id)
                    && this.setupCamerasReported.Count == SetupConfiguration.ActiveCameras)
                {
                    this.setupCamerasReported = null;
                    Mediator.Instance.NotifyColleagues<bool>("SetupCompleteMessage", true);
                }
            });
        }

        /// <summary>
        /// Before a setup the report only tells whether any bar calibrates; after it, the
        /// configuration holds each bar's state, and a bar from configured to the end of its
        /// optimisation still calibrates, as TelreroUSB counts them before a setup. IsCalibrating
        /// is set on the reporting thread, so a load or save waiting on the UI thread sees it.
        /// </summary>
        private void CalibrationStatusChanged(object sender, CalibrationStatusEventArgs e)
        {
            // With no configuration, the report's own flag decides. Otherwise any bar whose status
            // lies in the inclusive range from Configured to CalibrationPost, compared as bytes,
            // counts as calibrating; bars before or after that range do not.
            bool calibrating = e.Configuration == null ? e.Status : e.Configuration.SensorBars.Any(
                b => b.Status >= (byte)SensorBarStatus.Configured && b.Status <= (byte)SensorBarStatus.CalibrationPost);
            this.IsCalibrating = calibrating;
            this.dispatcher.InvokeIfRequired(() =>
            {
                // Only the UI-facing status goes through the dispatcher, reduced to
                // CalibrationStart or CalibrationDone.
                this.CalibrationStatus = calibrating ? SensorBarStatus.CalibrationStart : SensorBarStatus.CalibrationDone;
            });
        }

        private void RunWorkerCompleted(object sender, WorkerBusyEventArgs e)
        {
            // Stores the library's busy flag in WorkerBusy's backing field directly, so no change
            // event is raised for it.
            this.workerBusy = e.Busy;
        }

        /// <summary>
        /// Completes the read that a Load method is waiting for; the Load method checks the id.
        /// </summary>
        private void OnReadAcknowledge(object sender, AcknowledgeEventArgs e)
        {
            // TrySetResult completes the pending read at most once. An acknowledgement arriving
            // after that returns false and is dropped.
            this.readAckEvent.TrySetResult(e);
        }

        /// <summary>
        /// Completes the write that a Save or Write method is waiting for.
        /// </summary>
        private void OnWriteAcknowledge(object sender, AcknowledgeEventArgs e)
        {
            // As with reads, only the first acknowledgement completes the pending write; later
            // ones are ignored by TrySetResult.
            this.writeAckEvent.TrySetResult(e);
        }

        #endregion

        #endregion
    }
}
