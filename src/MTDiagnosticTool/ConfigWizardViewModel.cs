/*
 * Drives a touch-device configuration wizard: it builds page view models split into a home group
 * and four setting groups, lets the user step through the shown group with Prev and Next, and
 * moves values between those pages and a shared SettingsModel. Mediator messages carry the data:
 * the wizard-data message hands in the SettingsModel and loads every page from it, Finish copies
 * page values back and broadcasts a save message, and a device-detected message refreshes firmware
 * readiness flags and rebuilds all pages. The reset-matrix message packs the calibration page's
 * values into a feature report and writes it to the connected device. Settings must arrive before
 * Finish or the update message runs, since both write into it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Telrero.USBLib;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using Microsoft.Win32;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Exported under this name for the MEF view-model locator; the class also serves as the
    /// closing "Done" page appended to each setting group.
    /// </summary>
    [ExportViewModel("ConfigWizardViewModel")]
    public class ConfigWizardViewModel : PageBaseViewModel
    {
        #region Constants

        private const float MOUSE_OPTIONS_PAGE_ID = 3f;
        private const float STYLUS_PAGE_ID = 10f;

        #endregion

        #region Models

        private Cinch.IMessageBoxService messageBoxService;
        private Cinch.IUIVisualizerService uiVisualizerService;

        #endregion

        #region Data

        /// <summary>
        /// Change-event arguments are built once per class from the property expressions and reused
        /// on every notification.
        /// </summary>
        private static PropertyChangedEventArgs is720ReadyChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.Is720Ready);
        private static PropertyChangedEventArgs is650ReadyChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.Is650Ready);
        private static PropertyChangedEventArgs is530ReadyChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.Is530Ready);
        private static PropertyChangedEventArgs deviceDetectedChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.DeviceDetected);
        private static PropertyChangedEventArgs configWizardPagesChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.ConfigWizardPages);
        private static PropertyChangedEventArgs currentPageChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.CurrentPage);
        private static PropertyChangedEventArgs isNextEnabledChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.IsNextEnabled);
        private static PropertyChangedEventArgs isPrevEnabledChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.IsPrevEnabled);
        private static PropertyChangedEventArgs isFinishEnabledChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.IsFinishEnabled);
        private static PropertyChangedEventArgs isHomePageChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.IsHomePage);
        private static PropertyChangedEventArgs progressChangeArgs = ObservableHelper.CreateArgs<ConfigWizardViewModel>(x => x.Progress);

        /// <summary>
        /// The group currently shown; Prev and Next move only within it, and ConfigWizardPages
        /// exposes it to the view.
        /// </summary>
        private ObservableCollection<IPage> configWizardPages = new ObservableCollection<IPage>();
        /// <summary>
        /// Group 0 holds only the home page, while groups 1 to 4 each end with this view model as
        /// their last page; all five are replaced whenever CreatePages runs.
        /// </summary>
        private ObservableCollection<IPage> configWizardGroup0Pages = new ObservableCollection<IPage>();
        private ObservableCollection<IPage> configWizardGroup1Pages = new ObservableCollection<IPage>();
        private ObservableCollection<IPage> configWizardGroup2Pages = new ObservableCollection<IPage>();
        private ObservableCollection<IPage> configWizardGroup3Pages = new ObservableCollection<IPage>();
        private ObservableCollection<IPage> configWizardGroup4Pages = new ObservableCollection<IPage>();

        /// <summary>
        /// The selected page, whose IsChecked flag is set while it is current.
        /// </summary>
        private IPage currentPage;
        /// <summary>
        /// Firmware capability flags from the device revision: 6.0 or higher sets is530Ready, 6.5
        /// or higher is650Ready, 7.2 or higher is720Ready.
        /// </summary>
        private bool is530Ready;
        private bool is650Ready;
        private bool is720Ready;

        private bool isNextEnabled = true;
        private bool isPrevEnabled = true;
        private bool isFinishEnabled = true;
        private bool isHomePage = true;

        private bool deviceDetected;
        private int progress;

        // Individual page properties
        private ConfigWizardHomeViewModel pageHome;
        private OSViewModel pageOS;
        private ScreenRotationViewModel pageScreenRotation;
        private MultiTouchSupportViewModel pageTouchSupport;
        private MouseOptionsViewModel pageMouseOptions;
        private USBBootDelayViewModel pageUSBBootDelay;
        private MotionViewModel pageMotion;
        private TouchRejectViewModel pageTouchReject;
        private DeadBandViewModel pageDeadBand;
        private NewTouchDelayViewModel pageNewTouchDelay;
        private ShadowViewModel pageShadow;
        private StylusViewModel pageStylus;
        private CalibrationViewModel pageCalibration;

        #endregion

        #region Commands

        public SimpleCommand<Object, Object> PrevPageCommand { get; set; }
        public SimpleCommand<Object, Object> NextPageCommand { get; set; }
        public SimpleCommand<Object, Object> FinishPageCommand { get; set; }
        public SimpleCommand<Object, Object> HomePageCommand { get; set; }
        public SimpleCommand<Object, Object> Group1Command { get; set; }
        public SimpleCommand<Object, Object> Group2Command { get; set; }
        public SimpleCommand<Object, Object> Group3Command { get; set; }
        public SimpleCommand<Object, Object> Group4Command { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// MEF supplies both services; they are kept so CreatePages can hand them to the
        /// calibration page and the reset handler can show errors.
        /// </summary>
        [ImportingConstructor]
        public ConfigWizardViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;

            PrevPageCommand = new SimpleCommand<Object, Object>(CanExecutePrevPageCommand, ExecutePrevPageCommand);
            NextPageCommand = new SimpleCommand<Object, Object>(CanExecuteNextPageCommand, ExecuteNextPageCommand);
            FinishPageCommand = new SimpleCommand<Object, Object>(CanExecuteFinishPageCommand, ExecuteFinishPageCommand);

            HomePageCommand = new SimpleCommand<Object, Object>(ExecuteHomePageCommand);
            Group1Command = new SimpleCommand<Object, Object>(ExecuteGroup1Command);
            Group2Command = new SimpleCommand<Object, Object>(ExecuteGroup2Command);
            Group3Command = new SimpleCommand<Object, Object>(ExecuteGroup3Command);
            Group4Command = new SimpleCommand<Object, Object>(ExecuteGroup4Command);

            // Registers the four sinks with the Cinch mediator; each handler below matches one of
            // these message names.
            Mediator.Instance.RegisterHandler<CalibrationViewModel>("ResetDeviceTransformMatrixMessage",
                this.ResetDeviceTransformMatrixMessageSink);
            Mediator.Instance.RegisterHandler<SettingsModel>("UpdateWizardConfigurationDataMessage", this.UpdateWizardConfigurationDataMessageSink);
            Mediator.Instance.RegisterHandler<SettingsModel>("UpdateSettingsConfigurationDataMessage", this.UpdateSettingsConfigurationDataMessageSink);
            Mediator.Instance.RegisterHandler<bool>("DeviceDetectedMessage", this.DeviceDetectedMessageSink);

            // Check if touch driver support touch transform
            if (TelreroUSB.Instance.IsConnected)
            {
                // Parsed with the invariant culture so a dot separator works in any locale; a
                // revision that isn't a number makes Double.Parse throw out of the constructor.
                // The checks add up: revision 6.7 sets Is530Ready and Is650Ready but not
                // Is720Ready.
                double revision = Double.Parse(TelreroUSB.Instance.RevisionNumber, System.Globalization.CultureInfo.InvariantCulture);

                if (revision >= 6.0)
                    Is530Ready = true;

                if (revision >= 6.5)
                    Is650Ready = true;

                if (revision >= 7.2)
                    Is720Ready = true;
            }

            // Runs after the flags are set so that group 3 includes the Stylus page when
            // Is650Ready is already true.
            CreatePages();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Supplied by the wizard-data message and null until then;
        /// UpdateSettingsConfigurationData, reached from Finish or the update message, writes into
        /// it.
        /// </summary>
        private SettingsModel Settings { get; set; }

        /// <summary>
        /// Each of these setters raises change notification on every assignment, even when the
        /// value does not change.
        /// </summary>
        public bool Is720Ready
        {
            get { return is720Ready; }
            set
            {
                is720Ready = value;
                NotifyPropertyChanged(is720ReadyChangeArgs);
            }
        }

        public bool Is650Ready
        {
            get { return is650Ready; }
            set
            {
                is650Ready = value;
                NotifyPropertyChanged(is650ReadyChangeArgs);
            }
        }

        public bool Is530Ready
        {
            get { return is530Ready; }
            set
            {
                is530Ready = value;
                NotifyPropertyChanged(is530ReadyChangeArgs);
            }
        }

        /// <summary>
        /// Setting true re-reads the revision and rebuilds every page, so new page objects replace
        /// the old ones and the home group is shown again. The true branch only raises flags, while
        /// false clears all three.
        /// </summary>
        public bool DeviceDetected
        {
            get { return deviceDetected; }
            set
            {
                deviceDetected = value;

                if (deviceDetected)
                {
                    double revision = Double.Parse(TelreroUSB.Instance.RevisionNumber, System.Globalization.CultureInfo.InvariantCulture);

                    if (revision >= 6.0)
                        Is530Ready = true;

                    if (revision >= 6.5)
                        Is650Ready = true;

                    if (revision >= 7.2)
                        Is720Ready = true;

                    CreatePages();
                }
                else
                {
                    // Device removed
                    Is530Ready = false;
                    Is650Ready = false;
                    Is720Ready = false;
                }

                NotifyPropertyChanged(deviceDetectedChangeArgs);
            }
        }

        public ObservableCollection<IPage> ConfigWizardPages
        {
            get { return configWizardPages; }
            set
            {
                configWizardPages = value;
                NotifyPropertyChanged(configWizardPagesChangeArgs);
            }
        }

        /// <summary>
        /// A null value is ignored. The previous page is unchecked before the swap and the new one
        /// checked, so currentPage must already be set, which CreatePages ensures.
        /// </summary>
        public IPage CurrentPage
        {
            get { return currentPage; }
            set
            {
                if (value == null)
                    return;

                currentPage.IsChecked = false;
                currentPage = value;
                currentPage.IsChecked = true;

                NotifyPropertyChanged(currentPageChangeArgs);
            }
        }

        public bool IsNextEnabled
        {
            get { return isNextEnabled; }
            set
            {
                isNextEnabled = value;
                NotifyPropertyChanged(isNextEnabledChangeArgs);
            }
        }

        public bool IsPrevEnabled
        {
            get { return isPrevEnabled; }
            set
            {
                isPrevEnabled = value;
                NotifyPropertyChanged(isPrevEnabledChangeArgs);
            }
        }

        public bool IsFinishEnabled
        {
            get { return isFinishEnabled; }
            set
            {
                isFinishEnabled = value;
                NotifyPropertyChanged(isFinishEnabledChangeArgs);
            }
        }

        public bool IsHomePage
        {
            get { return isHomePage; }
            set
            {
                isHomePage = value;
                NotifyPropertyChanged(isHomePageChangeArgs);
            }
        }

        /// <summary>
        /// Integer percentage written by the navigation and group commands.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                NotifyPropertyChanged(progressChangeArgs);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates new instances of every page view model, gives each an Id counting from 1 within
        /// its group (home is 0) and a display name, then fills the five group collections. Since
        /// this object closes every group, its Name is set once to "Done" and its Id rewritten per
        /// group, so 2 is the value left when the method ends.
        /// </summary>
        private void CreatePages()
        {
            // Group 0
            pageHome = new ConfigWizardHomeViewModel();
            pageHome.Id = 0;
            pageHome.Name = "Wizard Home";

            configWizardGroup0Pages = new ObservableCollection<IPage>();
            configWizardGroup0Pages.Add(pageHome);

            // Group 1
            pageOS = new OSViewModel();
            pageOS.Id = 1;
            pageOS.Name = "Operating System";

            pageScreenRotation = new ScreenRotationViewModel();
            pageScreenRotation.Id = 2;
            pageScreenRotation.Name = "Screen Rotation";

            pageTouchSupport = new MultiTouchSupportViewModel();
            pageTouchSupport.Id = 3;
            pageTouchSupport.Name = "Multi Touch";

            pageUSBBootDelay = new USBBootDelayViewModel();
            pageUSBBootDelay.Id = 4;
            pageUSBBootDelay.Name = "USB Boot Delay";

            Name = "Done";
            Id = 5;

            configWizardGroup1Pages = new ObservableCollection<IPage>();
            configWizardGroup1Pages.Add(pageOS);
            configWizardGroup1Pages.Add(pageScreenRotation);
            configWizardGroup1Pages.Add(pageTouchSupport);
            configWizardGroup1Pages.Add(pageUSBBootDelay);
            configWizardGroup1Pages.Add(this);

            // Group 2
            pageNewTouchDelay = new NewTouchDelayViewModel();
            pageNewTouchDelay.Id = 1;
            pageNewTouchDelay.Name = "New Touch Delay";

            pageMotion = new MotionViewModel();
            pageMotion.Id = 2;
            pageMotion.Name = "Motion Filters";

            pageDeadBand = new DeadBandViewModel();
            pageDeadBand.Id = 3;
            pageDeadBand.Name = "Deadband";

            pageShadow = new ShadowViewModel();
            pageShadow.Id = 4;
            pageShadow.Name = "Shadow";

            Id = 5;

            configWizardGroup2Pages = new ObservableCollection<IPage>();
            configWizardGroup2Pages.Add(pageNewTouchDelay);
            configWizardGroup2Pages.Add(pageMotion);
            configWizardGroup2Pages.Add(pageDeadBand);
            configWizardGroup2Pages.Add(pageShadow);
            configWizardGroup2Pages.Add(this);

            // Group 3
            pageTouchReject = new TouchRejectViewModel();
            pageTouchReject.Id = 1;
            pageTouchReject.Name = "Touch Reject";

            pageStylus = new StylusViewModel();
            pageStylus.Id = 2;
            pageStylus.Name = "Stylus";

            pageMouseOptions = new MouseOptionsViewModel();
            pageMouseOptions.Id = 3;
            pageMouseOptions.Name = "Mouse Options";

            Id = 4;

            configWizardGroup3Pages = new ObservableCollection<IPage>();
            configWizardGroup3Pages.Add(pageTouchReject);
            // Ids stay fixed when the Stylus page is left out, giving Touch Reject 1, Mouse
            // Options 3 and Done 4; the Stylus page object is still built, so
            // UpdateSettingsConfigurationData can read it either way.
            if (Is650Ready)
                configWizardGroup3Pages.Add(pageStylus);
            configWizardGroup3Pages.Add(pageMouseOptions);
            configWizardGroup3Pages.Add(this);

            // Group 4
            configWizardGroup4Pages = new ObservableCollection<IPage>();

            pageCalibration = new CalibrationViewModel(uiVisualizerService, messageBoxService);
            pageCalibration.Id = 1;
            pageCalibration.Name = "Calibration";

            configWizardGroup4Pages.Add(pageCalibration);

            Id = 2;

            configWizardGroup4Pages.Add(this);

            // Starts on the home group. currentPage is set through the field because the
            // CurrentPage setter first unchecks the previous page, which on the first build is
            // still null.
            ConfigWizardPages = configWizardGroup0Pages;
            currentPage = pageHome;
            currentPage.IsChecked = true;
        }

        #region Commands methods

        /// <summary>
        /// Enabled unless the current page is first in the shown group, where IndexOf gives 0.
        /// </summary>
        private bool CanExecutePrevPageCommand(Object args)
        {
            return (configWizardPages.IndexOf(currentPage) > 0);
        }

        /// <summary>
        /// Progress uses the index before the move: on a five-page group at index 2 it becomes 2 /
        /// 5 * 100 = 40, then index 1 is selected. Both the page left and the page reached are
        /// marked not completed.
        /// </summary>
        private void ExecutePrevPageCommand(Object args)
        {
            CurrentPage.IsCompleted = false;
            Progress = (int)((double)configWizardPages.IndexOf(currentPage) / configWizardPages.Count * 100.0);

            CurrentPage = configWizardPages[configWizardPages.IndexOf(currentPage) - 1];
            CurrentPage.IsCompleted = false;
        }

        /// <summary>
        /// Enabled while the current page is not the last one in the shown group.
        /// </summary>
        private bool CanExecuteNextPageCommand(Object args)
        {
            return (configWizardPages.IndexOf(currentPage) < (configWizardPages.Count - 1));
        }

        /// <summary>
        /// Marks the page being left completed and sets Progress from (index + 2) / count. On a
        /// five-page group, going from index 0 to 1 gives 2 / 5 * 100 = 40, and going from index 3
        /// to the last page gives 5 / 5 * 100 = 100.
        /// </summary>
        private void ExecuteNextPageCommand(Object args)
        {
            CurrentPage.IsCompleted = true;
            Progress = (int)((double)(configWizardPages.IndexOf(currentPage) + 2) / configWizardPages.Count * 100.0);

            CurrentPage = configWizardPages[configWizardPages.IndexOf(currentPage) + 1];
        }

        /// <summary>
        /// Finish is always available.
        /// </summary>
        private bool CanExecuteFinishPageCommand(Object args)
        {
            return true;
        }

        /// <summary>
        /// Copies all page values into Settings first, so the save message carries the edited
        /// values in the same SettingsModel instance.
        /// </summary>
        private void ExecuteFinishPageCommand(Object args)
        {
            // Update settings model
            this.UpdateSettingsConfigurationData();

            // Save data to config file
            Mediator.Instance.NotifyColleagues<SettingsModel>("SaveWizardConfigurationDataMessage", this.Settings);
        }

        /// <summary>
        /// Shows the home group again and selects its only page through the setter, which unchecks
        /// the page that was current.
        /// </summary>
        private void ExecuteHomePageCommand(Object args)
        {
            ConfigWizardPages = configWizardGroup0Pages;
            CurrentPage = pageHome;
            IsHomePage = true;
        }

        /// <summary>
        /// Each group command shows its group, selects the first page through the setter and sets
        /// Progress to the fixed (int)(100 / 7) = 14, whatever the group's length.
        /// </summary>
        private void ExecuteGroup1Command(Object args)
        {
            ConfigWizardPages = configWizardGroup1Pages;
            CurrentPage = this.ConfigWizardPages.ElementAt(0);
            IsHomePage = false;
            Progress = (int)((1.0 / 7.0) * 100.0);
        }

        private void ExecuteGroup2Command(Object args)
        {
            ConfigWizardPages = configWizardGroup2Pages;
            CurrentPage = this.ConfigWizardPages.ElementAt(0);
            IsHomePage = false;
            Progress = (int)((1.0 / 7.0) * 100.0);
        }

        private void ExecuteGroup3Command(Object args)
        {
            ConfigWizardPages = configWizardGroup3Pages;
            CurrentPage = this.ConfigWizardPages.ElementAt(0);
            IsHomePage = false;
            Progress = (int)((1.0 / 7.0) * 100.0);
        }

        private void ExecuteGroup4Command(Object args)
        {
            ConfigWizardPages = configWizardGroup4Pages;
            CurrentPage = this.ConfigWizardPages.ElementAt(0);
            IsHomePage = false;
            Progress = (int)((1.0 / 7.0) * 100.0);
        }

        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Copies each page's current value into Settings, reading the Stylus page even when it is
        /// not listed. Settings must already have come from the wizard-data message, or the first
        /// assignment throws.
        /// </summary>
        private void UpdateSettingsConfigurationData()
        {
            Settings.TouchMacTransformEnable = pageOS.TouchMacTransformEnable;

            Settings.ScreenRotation = pageScreenRotation.ScreenRotation;

            Settings.TouchWindowsEnableData = pageTouchSupport.TouchWindowsEnableData;
            Settings.TouchWindowsEnablePipe = pageTouchSupport.TouchWindowsEnablePipe;

            Settings.TouchTelreroEnableData = pageTouchSupport.TouchTelreroEnableData;
            Settings.TouchTelreroEnablePipe = pageTouchSupport.TouchTelreroEnablePipe;

            Settings.MouseEnableData = pageTouchSupport.MouseEnableData;
            Settings.MouseEnablePipe = pageTouchSupport.MouseEnablePipe;

            Settings.MouseMode = pageMouseOptions.MouseMode;
            Settings.MouseRightClickEnable = pageMouseOptions.MouseRightClickEnable;
            Settings.MouseRightClickSensitivityEx = pageMouseOptions.MouseRightClickSensitivityEx;
            Settings.MouseMoveTrackMode = pageMouseOptions.MouseMoveTrackMode;

            // The Mouse Options page shows the dead band too; its edit wins over the Deadband page,
            // and both pages then hold the value kept, so a second copy changes nothing.
            Settings.MouseDeadBand = pageMouseOptions.MouseDeadBand != Settings.MouseDeadBand ? pageMouseOptions.MouseDeadBand : pageDeadBand.MouseDeadBand;
            pageMouseOptions.MouseDeadBand = Settings.MouseDeadBand;
            pageDeadBand.MouseDeadBand = Settings.MouseDeadBand;

            Settings.UsbBootDelay = pageUSBBootDelay.UsbBootDelay;

            Settings.FilterSize = pageMotion.FilterSize;
            Settings.FilterDepth = pageMotion.FilterDepth;

            Settings.TouchRejectMaxAreaFullScreen = pageTouchReject.TouchRejectMaxAreaFullScreen;
            Settings.TouchRejectEnable = pageTouchReject.TouchRejectEnable;
            Settings.TouchRejectMinArea = pageTouchReject.TouchRejectMinArea;
            Settings.TouchRejectMaxArea = pageTouchReject.TouchRejectMaxArea;

            Settings.NewTouchDelay = pageNewTouchDelay.NewTouchDelay;
            Settings.MaximumShadow = pageShadow.MaximumShadow;
            Settings.SeparationThreshold = pageShadow.SeparationThreshold;
            Settings.MinimumShadow = pageShadow.MinimumShadow;

            Settings.StylusEnabled = pageStylus.StylusEnabled;
            Settings.EraserEnabled = pageStylus.EraserEnabled;
            Settings.StylusMaxArea = pageStylus.StylusMaxArea;
            Settings.StylusMinArea = pageStylus.StylusMinArea;
            Settings.EraserMaxArea = pageStylus.EraserMaxArea;
            Settings.EraserMinArea = pageStylus.EraserMinArea;

            // The transform mode and the nine matrix elements are copied only when the calibration
            // page reports the matrix should be saved; otherwise Settings keeps the values it had.
            if (pageCalibration.ShouldSaveAutoCalibrationMatrix())
            {
                Settings.SelectedTouchTransformMode = pageCalibration.SelectedTouchTransformMode;

                Settings.M11 = pageCalibration.M11;
                Settings.M12 = pageCalibration.M12;
                Settings.M13 = pageCalibration.M13;

                Settings.M21 = pageCalibration.M21;
                Settings.M22 = pageCalibration.M22;
                Settings.M23 = pageCalibration.M23;

                Settings.M31 = pageCalibration.M31;
                Settings.M32 = pageCalibration.M32;
                Settings.M33 = pageCalibration.M33;
            }  
        }

        #endregion

        #endregion

        #region Mediator Messages

        /// <summary>
        /// Passes the detected state to DeviceDetected, which rebuilds all pages when a device
        /// appears.
        /// </summary>
        [MediatorMessageSink("DeviceDetectedMessage")]
        private void DeviceDetectedMessageSink(bool detected)
        {
            this.DeviceDetected = detected;
        }

        /// <summary>
        /// Writes the current page values into the SettingsModel held since the wizard-data
        /// message.
        /// </summary>
        [MediatorMessageSink("UpdateSettingsConfigurationDataMessage")]
        private void UpdateSettingsConfigurationDataMessageSink(SettingsModel settings)
        {
            this.UpdateSettingsConfigurationData();
        }

        /// <summary>
        /// Keeps a reference to the incoming SettingsModel, so later updates and the save message
        /// act on that same object, then loads every page from it.
        /// </summary>
        [MediatorMessageSink("UpdateWizardConfigurationDataMessage")]
        private void UpdateWizardConfigurationDataMessageSink(SettingsModel settings)
        {
            this.Settings = settings;

            pageOS.TouchMacTransformEnable = Settings.TouchMacTransformEnable;

            pageScreenRotation.ScreenRotation = Settings.ScreenRotation;
            // The rotation value cast to int is used as an index into ScreenRotationList, so it
            // must lie within that list's range.
            pageScreenRotation.CurrentScreenRotation =
                pageScreenRotation.ScreenRotationList[(int)Settings.ScreenRotation];

            pageTouchSupport.TouchWindowsEnableData = Settings.TouchWindowsEnableData;
            pageTouchSupport.TouchWindowsEnablePipe = Settings.TouchWindowsEnablePipe;
            pageTouchSupport.TouchTelreroEnableData = Settings.TouchTelreroEnableData;
            pageTouchSupport.TouchTelreroEnablePipe = Settings.TouchTelreroEnablePipe;
            pageTouchSupport.MouseEnableData = Settings.MouseEnableData;
            pageTouchSupport.MouseEnablePipe = Settings.MouseEnablePipe;

            // Resolve UsbPipesDirty
            pageTouchSupport.ResolveUsbPipesDirty(this.Settings);

            pageMouseOptions.MouseMode = Settings.MouseMode;
            pageMouseOptions.MouseRightClickEnable = Settings.MouseRightClickEnable;
            pageMouseOptions.MouseRightClickSensitivityEx = Settings.MouseRightClickSensitivityEx;
            pageMouseOptions.MouseMoveTrackMode = Settings.MouseMoveTrackMode;

            // Both pages get the same dead band so UpdateSettingsConfigurationData can spot a
            // Mouse Options edit by comparing against Settings. The Deadband page setter ignores a
            // value outside 0 to 25 and keeps its previous one.
            pageDeadBand.MouseDeadBand = Settings.MouseDeadBand;
            pageMouseOptions.MouseDeadBand = Settings.MouseDeadBand;

            pageUSBBootDelay.UsbBootDelay = Settings.UsbBootDelay;

            pageMotion.FilterSize = Settings.FilterSize;
            pageMotion.FilterDepth = Settings.FilterDepth;

            pageTouchReject.TouchRejectMaxAreaFullScreen = Settings.TouchRejectMaxAreaFullScreen;
            pageTouchReject.TouchRejectEnable = Settings.TouchRejectEnable;
            pageTouchReject.TouchRejectMinArea = Settings.TouchRejectMinArea;
            pageTouchReject.TouchRejectMaxArea = Settings.TouchRejectMaxArea;

            pageNewTouchDelay.NewTouchDelay = Settings.NewTouchDelay;
            pageShadow.MaximumShadow = Settings.MaximumShadow;
            pageShadow.SeparationThreshold = Settings.SeparationThreshold;
            pageShadow.MinimumShadow = Settings.MinimumShadow;

            pageStylus.StylusEnabled = Settings.StylusEnabled;
            pageStylus.EraserEnabled = Settings.EraserEnabled;

            pageStylus.StylusMaxArea = Settings.StylusMaxArea;
            pageStylus.StylusMinArea = Settings.StylusMinArea;
            pageStylus.EraserMaxArea = Settings.EraserMaxArea;
            pageStylus.EraserMinArea = Settings.EraserMinArea;

            // The stored matrix is loaded into the calibration page, followed by a screen refresh,
            // only when the transform mode flag is false. SelectedTouchTransformModeOld is
            // recorded in both cases.
            if (!Settings.SelectedTouchTransformMode)
            {
                pageCalibration.M11 = Settings.M11;
                pageCalibration.M12 = Settings.M12;
                pageCalibration.M13 = Settings.M13;

                pageCalibration.M21 = Settings.M21;
                pageCalibration.M22 = Settings.M22;
                pageCalibration.M23 = Settings.M23;

                pageCalibration.M31 = Settings.M31;
                pageCalibration.M32 = Settings.M32;
                pageCalibration.M33 = Settings.M33;

                pageCalibration.UpdateTransformScreen();
            }

            pageCalibration.SelectedTouchTransformModeOld = Settings.SelectedTouchTransformMode;
        }

        #endregion

        #region Mediator Messages 2 test device

        /// <summary>
        /// Does nothing, and shows no error, unless a device is connected and its firmware is at
        /// least revision 6.0 (Is530Ready).
        /// </summary>
        [MediatorMessageSink("ResetDeviceTransformMatrixMessage")]
        private void ResetDeviceTransformMatrixMessageSink(CalibrationViewModel calibrationViewModel)
        {
            if (!TelreroUSB.Instance.IsConnected || !Is530Ready)
                return;

            try
            {
                int data = 0;

                // Blocks the calling thread for 50 ms before building the report.
                System.Threading.Thread.Sleep(50);

                // The buffer size comes from the report id's length. Byte 0 holds the report id,
                // and three setting bytes sit at the positions DeviceSetting gives.
                byte[] tempData = new byte[OutFeatureReport.TouchTransform.GetLength()];

                tempData[0] = (byte)OutFeatureReport.TouchTransform;
                tempData[(int)DeviceSetting.TouchTransformEnableData] = Convert.ToByte(pageCalibration.SelectedTouchTransformMode);
                tempData[(int)DeviceSetting.TouchMacTransformEnableData] = Convert.ToByte(pageOS.TouchMacTransformEnable);
                tempData[(int)DeviceSetting.ScreenRotation] = (byte)pageScreenRotation.ScreenRotation;

                // Row 1
                data = (int)(pageCalibration.M11 * pageCalibration.TransformMatrixMultiplier);
                // Each of the nine elements is scaled by TransformMatrixMultiplier, truncated
                // toward zero to int and stored in four bytes, low byte first, row by row from
                // byte 4 to byte 39. A scaled value of 1500 (0x5DC) becomes 0xDC, 0x05, 0x00,
                // 0x00, and -1 becomes four 0xFF bytes.
                tempData[4] = (byte)(data & 0x000000FF);
                tempData[5] = (byte)((data >> 8) & 0x000000FF);
                tempData[6] = (byte)((data >> 16) & 0x000000FF);
                tempData[7] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M12 * pageCalibration.TransformMatrixMultiplier);
                tempData[8] = (byte)(data & 0x000000FF);
                tempData[9] = (byte)((data >> 8) & 0x000000FF);
                tempData[10] = (byte)((data >> 16) & 0x000000FF);
                tempData[11] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M13 * pageCalibration.TransformMatrixMultiplier);
                tempData[12] = (byte)(data & 0x000000FF);
                tempData[13] = (byte)((data >> 8) & 0x000000FF);
                tempData[14] = (byte)((data >> 16) & 0x000000FF);
                tempData[15] = (byte)((data >> 24) & 0x000000FF);

                // Row 2
                data = (int)(pageCalibration.M21 * pageCalibration.TransformMatrixMultiplier);
                tempData[16] = (byte)(data & 0x000000FF);
                tempData[17] = (byte)((data >> 8) & 0x000000FF);
                tempData[18] = (byte)((data >> 16) & 0x000000FF);
                tempData[19] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M22 * pageCalibration.TransformMatrixMultiplier);
                tempData[20] = (byte)(data & 0x000000FF);
                tempData[21] = (byte)((data >> 8) & 0x000000FF);
                tempData[22] = (byte)((data >> 16) & 0x000000FF);
                tempData[23] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M23 * pageCalibration.TransformMatrixMultiplier);
                tempData[24] = (byte)(data & 0x000000FF);
                tempData[25] = (byte)((data >> 8) & 0x000000FF);
                tempData[26] = (byte)((data >> 16) & 0x000000FF);
                tempData[27] = (byte)((data >> 24) & 0x000000FF);

                // Row 3
                data = (int)(pageCalibration.M31 * pageCalibration.TransformMatrixMultiplier);
                tempData[28] = (byte)(data & 0x000000FF);
                tempData[29] = (byte)((data >> 8) & 0x000000FF);
                tempData[30] = (byte)((data >> 16) & 0x000000FF);
                tempData[31] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M32 * pageCalibration.TransformMatrixMultiplier);
                tempData[32] = (byte)(data & 0x000000FF);
                tempData[33] = (byte)((data >> 8) & 0x000000FF);
                tempData[34] = (byte)((data >> 16) & 0x000000FF);
                tempData[35] = (byte)((data >> 24) & 0x000000FF);

                data = (int)(pageCalibration.M33 * pageCalibration.TransformMatrixMultiplier);
                tempData[36] = (byte)(data & 0x000000FF);
                tempData[37] = (byte)((data >> 8) & 0x000000FF);
                tempData[38] = (byte)((data >> 16) & 0x000000FF);
                tempData[39] = (byte)((data >> 24) & 0x000000FF);

                // A write the device does not take, or an exception from building or writing the
                // report, ends in the error message below.
                if (TelreroUSB.Instance.WriteFeatureReport(tempData))
                    return;
            }
            catch (Exception)
            {
            }

            // Reached only after a failed write or an exception above, not after the early return
            // for a missing device.
            messageBoxService.ShowError("The device touch transform could not be reset.");
        }

        #endregion
    }
}
