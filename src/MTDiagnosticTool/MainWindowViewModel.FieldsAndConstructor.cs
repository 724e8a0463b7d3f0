/*
 * Holds the main window view model's state and builds it in the MEF-imported constructor. The
 * constructor first stores the five injected services and binds the cancellation token. It then
 * creates the five test view models in a fixed order, giving each a bar position and a starting
 * state taken from the application settings, followed by the upgrade and calibration view models.
 * Next it captures the current dispatcher, hooks view load and unload, creates the commands, and
 * registers the Mediator message handlers and the background worker's DoWork handler. Finally it
 * fills the rotation and profile lists and builds the advanced configuration pages. Timers, the
 * worker and the save event are only created here; nothing in this constructor starts them.
 */
using Telrero.DFULib;
using Telrero.USBLib;
using Cinch;
using MahApps.Metro;
using MEFedMVVM.ViewModelLocator;
using NLog;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : Cinch.ViewModelBase, System.IDisposable
    {
        #region Data
        bool isHomePage = true;

        // Save Settings Dialog values
        private DispatcherTimer autoSaveTimer = new DispatcherTimer();
        /// <summary>
        /// Starting caption of the save-settings button. The autoSaveTimer above is created
        /// stopped, because a new DispatcherTimer stays disabled until Start is called or IsEnabled
        /// is set.
        /// </summary>
        string saveSettingButtonText = "START";
        int saveSettingsSpeed = 1000;

        // PType Regiesn colors
        private SolidColorBrush colorBrushRegion1 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6680ba45"));
        /// <summary>
        /// Each region colour is an #AARRGGBB string with alpha 0x66, which is 102 of 255 or about
        /// 40% opacity, so fills painted with these brushes are partly transparent.
        /// ColorConverter.ConvertFromString returns object, hence the cast to Color before building
        /// each brush.
        /// </summary>
        private SolidColorBrush colorBrushRegion2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6641B1E1"));
        private SolidColorBrush colorBrushRegion3 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66FFD700"));
        private SolidColorBrush colorBrushRegion4 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66FF8C00"));

        // NDAQ area calculatations
        private double regionsScreenRectLeft = 5;
        /// <summary>
        /// The starting values satisfy Right = Left + Width and Bottom = Top + Height. For both
        /// axes that is 5 + 200 = 205, so the six screen-rectangle values describe one consistent
        /// 200 by 200 square at offset 5,5.
        /// </summary>
        private double regionsScreenRectTop = 5;
        private double regionsScreenRectWidth = 200;
        private double regionsScreenRectHeight = 200;
        private double regionsScreenRectRight = 205;
        private double regionsScreenRectBottom = 205;
        /// <summary>
        /// All four region rectangles start at 50,50 with a size of 50 by 50, so they begin on the
        /// same square. Unlike the screen rectangle, they store no right or bottom edge; those
        /// would have to be derived from left plus width and top plus height.
        /// </summary>
        private double regionRectLeft1 = 50;
        private double regionRectTop1 = 50;
        private double regionRectWidth1 = 50;
        private double regionRectHeight1 = 50;
        private double regionRectLeft2 = 50;
        private double regionRectTop2 = 50;
        private double regionRectWidth2 = 50;
        private double regionRectHeight2 = 50;
        private double regionRectLeft3 = 50;
        private double regionRectTop3 = 50;
        private double regionRectWidth3 = 50;
        private double regionRectHeight3 = 50;
        private double regionRectLeft4 = 50;
        private double regionRectTop4 = 50;
        private double regionRectWidth4 = 50;
        private double regionRectHeight4 = 50;

        // Tokens
        CancellationTokenSource tokenSource = new CancellationTokenSource();

        //Aux Port Comm1
        ObservableCollection<uint> com1BaudRates = new ObservableCollection<uint>()
        {
            2400,
            4800,
            9600,
            14400,
            19200,
            38400,
            57600,
            115200,
            128000,
            256000
        };
        /// <summary>
        /// The default frame for port 1 is 8 data bits and 1 stop bit at 115200 baud, a rate that
        /// is one of the ten entries in com1BaudRates.
        /// </summary>
        byte com1DataBits = 8;
        byte com1StopBits = 1;
        uint com1BaudRate = 115200;

        //Aux Port Comm2
        ObservableCollection<uint> com2BaudRates = new ObservableCollection<uint>()
        {
            2400,
            4800,
            9600,
            14400,
            19200,
            38400,
            57600,
            115200,
            128000,
            256000
        };
        /// <summary>
        /// Port 2 has its own rate list with the same ten entries and the same defaults as port 1.
        /// The lists are separate instances, so adding to or removing from one leaves the other
        /// unchanged.
        /// </summary>
        byte com2DataBits = 8;
        byte com2StopBits = 1;
        uint com2BaudRate = 115200;

        //Request Setup
        private DispatcherTimer setupTimer = new DispatcherTimer();

        //Save Settings
        private ManualResetEvent savingSettingsEvent = new ManualResetEvent(false);
        /// <summary>
        /// Fixed total of 6 for save-settings progress, held as a byte like saveSettingsProgress.
        /// savingSettingsEvent above is built with false, so it starts unsignalled and a WaitOne on
        /// it blocks until Set is called.
        /// </summary>
        private byte saveSettingsProgressTotal = 6;

        //New device detection
        DispatcherTimer connectTimer = new DispatcherTimer();

        //Product info
        string cmSerial = "";
        /// <summary>
        /// Serial and name start as empty strings rather than null, so reading Length or
        /// concatenating them before they are set does not throw.
        /// </summary>
        string cmName = "";

        //Screen Info
        bool workerBusy = true;

        //Led calibration
        Color ledFailColor = Color.FromArgb(0xFF, 0xDC, 0xBE, 0x28);
        /// <summary>
        /// This brush is an opaque mid-grey, with 0x80 on each colour channel. It is built
        /// independently of ledFailColor, which is an opaque colour with different channels, so
        /// changing one never changes the other.
        /// </summary>
        SolidColorBrush ledFailColorBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x80, 0x80, 0x80));

        //MEF Hosted CinchView Processes Complete Handling
        bool settingsViewEnabled = true;
        bool diagnosticViewEnabled = true;
        bool testViewEnabled = true;
        bool upgradeViewEnabled = true;
        bool wizardViewEnabled = true;

        //Touch
        private readonly Dictionary<int, Telrero.USBLib.Touch> activeTouches = new Dictionary<int, Telrero.USBLib.Touch>();
        /// <summary>
        /// Both touch maps are readonly, which fixes the dictionary instance but not its contents.
        /// With an int key, Add throws on an existing key, while assignment through the indexer
        /// replaces the entry.
        /// </summary>
        private readonly Dictionary<int, Telrero.USBLib.Touch> firstTouches = new Dictionary<int, Telrero.USBLib.Touch>();
        private ObservableCollection<ITest> tests = new ObservableCollection<ITest>();

        //Keyed by sensor id
        private Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();

        //In range 1 to 4
        private List<LedBarViewModel> ledBars = new List<LedBarViewModel>();

        //Keyed by camera Id
        private Dictionary<int, CameraViewModel> cameras = new Dictionary<int, CameraViewModel>();

        //Ids of the cameras that have sent readings since the last setup; null once all have
        private HashSet<int> setupCamerasReported;

        //Groups all the viualizations
        private Grid deviceGrid = new Grid();

        //Draw
        private List<string> ledIds = new List<string>();

        //Services
        private IMessageBoxService messageBoxService;
        /// <summary>
        /// All seven fields in this group are assigned in the constructor: the five services from
        /// its parameters, the dispatcher from the constructing thread, and appVersion from the
        /// executing assembly.
        /// </summary>
        private IUIVisualizerService uiVisualizerService;
        private ISaveFileService saveFileService;
        private IOpenFileService openFileService;
        private IViewAwareStatus viewAwareStatusService;
        private Dispatcher dispatcher;
        private Version appVersion;

        //Child view models and views
        private UpgradeViewModel upgradeVM;
        /// <summary>
        /// The constructor creates the five test view models, the upgrade view model and the two
        /// calibration view models. It never sets drawControl or mainDrawControl, so both start
        /// null.
        /// </summary>
        private TestVersionViewModel testVersionVM;
        private TestConfigurationViewModel testConfigurationVM;
        private TestVisibilityViewModel testVisibilityVM;
        private TestTapViewModel testTapVM;
        private TestDrawViewModel testDrawVM;
        private TouchCalibrationViewModel touchCalibrationVM;
        private StylusCalibrationViewModel stylusCalibrationVM;
        private DrawControl drawControl;
        private DrawControl mainDrawControl;
        private Thickness cameraPadding = new Thickness(0);
        private FrameworkElement led2VControl = new FrameworkElement();
        private ObservableCollection<WorkspaceData> views = new ObservableCollection<WorkspaceData>();
        private WorkspaceData currentWorkSpace;
        private int currentPage;
        private int currentTabitem;
        private int selectedSettingsTab;
        private ScreenRotationMode currentScreenRotation;
        /// <summary>
        /// The constructor fills this with four orientations and sets currentScreenRotation to the
        /// first of them, landscape.
        /// </summary>
        private List<ScreenRotationMode> screenRotationList;
        private List<Stencil> stencilList = new List<Stencil>();
        private Stencil currentStencil;
        private BitmapSource selectedStencilSource;
        private bool stencilIsChecked;

        //Device requests: a read or write waits for the acknowledgement with the expected id
        private const int RETRYCOUNT = 3;
        private const int TIMEOUT = 1000;
        private CancellationToken token;
        /// <summary>
        /// A TaskCompletionSource completes only once. After SetResult, a second SetResult throws
        /// and TrySetResult returns false, and its Task keeps the first result. Awaiting a source
        /// that has already completed returns at once.
        /// </summary>
        private TaskCompletionSource<AcknowledgeEventArgs> readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
        private TaskCompletionSource<AcknowledgeEventArgs> writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
        private int currentReadAcknowledgeId;
        private int currentWriteAcknowledgeId;
        private bool usbBusy;
        private bool requestToSaveSettings;
        private bool requestToResetSettings;
        private bool receivedSetupCommand;
        private string lastLoadSettingsDirectory;
        private string lastSaveSettingsDirectory;

        //Firmware features, by revision
        private bool is401Ready;
        /// <summary>
        /// Every revision flag here starts false by default. is1040Ready is the exception: it is
        /// initialized to true in the Properties region below.
        /// </summary>
        private bool is500Ready;
        private bool is530Ready;
        private bool is650Ready;
        private bool is720Ready;
        private bool is733Ready;
        private bool is741Ready;
        private bool is743Ready;
        private bool is751Ready;
        private bool is994Ready;
        private bool is1033Ready;

        //Device state
        private string serialNumber;
        /// <summary>
        /// deviceDetected starts false and serialNumber starts null. This is separate from
        /// deviceSerial in the Properties region, which starts as an empty string.
        /// </summary>
        private bool deviceDetected;
        private DevicePowerMode powerState;
        private SensorBarStatus calibrationStatus;
        private bool isCalibrating;
        /// <summary>
        /// setupConfiguration gets a fresh Configuration at construction. cameraConfiguration has
        /// no initializer, and the constructor assigns an empty list through the
        /// CameraConfiguration property.
        /// </summary>
        private Telrero.USBLib.Configuration setupConfiguration = new Telrero.USBLib.Configuration();
        private List<Camera> cameraConfiguration;
        private CameraViewModel selectedCamera;
        private int totalFailedLeds;
        private int completedTests;
        private bool testInProgress;
        private bool logData;
        private bool adminUsb;
        private bool cmMode;
        private bool windowFullscreen;
        private bool inputSerialShowing;
        private string infoPopupMessage;
        private bool savingSettings;
        private byte saveSettingsProgress;
        private int saveSettingsErrors;
        private int saveSettingsCount;
        private bool autoSaveSettingsIsRunning;

        //Draw
        private bool thicknessEnabled;
        private bool stylusEnabled;
        private DrawColorMode drawColorMode;
        private DrawMode drawMode;

        //Aux ports
        private Telrero.USBLib.Parity com1Parity;
        /// <summary>
        /// Both parity fields start at default(Parity), the enum's zero value. All the mirror flags
        /// start false and both mirror masks start at 0.
        /// </summary>
        private Telrero.USBLib.Parity com2Parity;
        private bool com1UsbMirrorTouchIsChecked;
        private bool com1UsbMirrorShapeIsChecked;
        private bool com1UsbMirrorSSIsChecked;
        private byte com1UsbMirrorMask;
        private bool com2UsbMirrorTouchIsChecked;
        private bool com2UsbMirrorShapeIsChecked;
        private bool com2UsbMirrorSSIsChecked;
        private byte com2UsbMirrorMask;

        //Panels
        private bool stylusPipeIsOpen;
        private bool stylusIsOpen;
        private bool mouseIsOpen;
        private bool shadowIsOpen;
        private bool deadbandIsOpen;
        private bool motionFiltersIsOpen;
        private bool newTouchDelayIsOpen;
        private bool usbBootDelayIsOpen;
        private bool operatingSystemIsOpen;
        private bool multiTouchIsOpen;
        private bool screenOrientationIsOpen;

        #region Properties
        /// <summary>
        /// The current and previous operating modes both start as Test, so comparing the two right
        /// after construction finds no change.
        /// </summary>
        private OperatingMode viewMode = OperatingMode.Test;
        private OperatingMode viewModeOld = OperatingMode.Test;

        /// <summary>
        /// Name and revision start with placeholder text, while the serial starts empty.
        /// </summary>
        private string deviceName = "Device not found";
        private string deviceRev = "Device not found";
        private string deviceSerial = "";

        /// <summary>
        /// These are two separate SettingsModel instances, so changes to the contents of one are
        /// not seen through the other.
        /// </summary>
        private SettingsModel settings = new SettingsModel();
        private SettingsModel savedSettings = new SettingsModel();
        /// <summary>
        /// The only revision flag that starts true; every other isNNNReady field above defaults to
        /// false.
        /// </summary>
        private bool is1040Ready = true;

        //Worker
        private BackgroundWorker bgWorker = new BackgroundWorker();

        //Profiles
        private ObservableCollection<string> profileList = new ObservableCollection<string>();
        private ObservableCollection<VirtualButtonViewModel> com1VirtualButtons = new ObservableCollection<VirtualButtonViewModel>();

        private ObservableCollection<VirtualButtonViewModel> com2VirtualButtons = new ObservableCollection<VirtualButtonViewModel>();

        /// <summary>
        /// The configuration view starts in Expert mode.
        /// </summary>
        ConfigurationViewMode configurationViewMode = ConfigurationViewMode.Expert;

        /// <summary>
        /// Two independent status collections, both empty at construction.
        /// </summary>
        private ObservableCollection<StatusModel> setStatus = new ObservableCollection<StatusModel>();
        private ObservableCollection<StatusModel> getStatus = new ObservableCollection<StatusModel>();

        public IViewAwareStatus ViewAwareStatusService
        {
            get { return viewAwareStatusService; }
            private set { viewAwareStatusService = value; }
        }

        /// <summary>
        /// Both lists are filled once in the constructor from enum values and can only be replaced
        /// through their private setters.
        /// </summary>
        public IList<DrawMode> DrawModes { get; private set; }
        public IList<AuxPortFunction> ComPortFunctions { get; private set; }

        public SimpleCommand<object, object> AddCom1VirtualButton { get; private set; }
        public SimpleCommand<object, object> RemoveCom1VirtualButton { get; private set; }
        public SimpleCommand<object, object> AddCom2VirtualButton { get; private set; }
        public SimpleCommand<object, object> RemoveCom2VirtualButton { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> AuxPortFunctionChanged { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> ComPortFunctionChanged { get; private set; }

        //Save Settings dialog
        public SimpleCommand<object, object> CloseSaveSettingsCommand { get; private set; }

        //ConfigurationWizard
        public SimpleCommand<object, object> InputCMNameCommand { get; private set; }

        public SimpleCommand<object, object> DialogAsyncCloseCommand { get; private set; }

        public SimpleCommand<object, object> PrintCommand { get; private set; }

        public SimpleCommand<object, object> CancelTasksCommand { get; private set; }

        public SimpleCommand<object, object> DrawDelayFiredCommand { get; private set; }

        public SimpleCommand<object, EventToCommandArgs> LEDViewFiredCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> TLGripMovedCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> TLGripDownCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> TLGripUpCommand { get; private set; }
        public SimpleCommand<object, object> SetPowerCommand { get; private set; }
        public SimpleCommand<object, object> InputSerialCommand { get; private set; }

        public SimpleCommand<object, object> TouchWindowsEnableDataToggleCommand { get; private set; }
        public SimpleCommand<object, object> TouchWindowsEnablePipeToggleCommand { get; private set; }
        public SimpleCommand<object, object> TouchTelreroEnableDataToggleCommand { get; private set; }
        public SimpleCommand<object, object> TouchTelreroEnablePipeToggleCommand { get; private set; }
        public SimpleCommand<object, object> MouseEnableDataToggleCommand { get; private set; }
        public SimpleCommand<object, object> MouseEnablePipeToggleCommand { get; private set; }
        public SimpleCommand<object, object> MouseRightClickToggleCommand { get; private set; }
        public SimpleCommand<object, object> ResetTouchTransformCommand { get; private set; }
        public SimpleCommand<object, object> CalibrateTouchesCommand { get; private set; }
        public SimpleCommand<object, object> CalibrateStylusCommand { get; private set; }
        public SimpleCommand<object, object> TouchMacTransformEnableToggleCommand { get; private set; }
        public SimpleCommand<object, object> ResetRegionsMaskCommand { get; private set; }
        public SimpleCommand<object, object> ClearDrawControlCommand { get; private set; }
        public SimpleCommand<object, object> ShowStencilPopupCommand { get; private set; }
        public SimpleCommand<object, object> ToggleLogCommand { get; private set; }
        public SimpleCommand<object, object> ToggleThicknessCommand { get; private set; }
        public SimpleCommand<object, object> ToggleStylusCommand { get; private set; }
        public SimpleCommand<object, object> AboutCommand { get; private set; }
        public SimpleCommand<object, object> XMLConverterPopupCommand { get; private set; }
        public SimpleCommand<object, object> DrawPopupCommand { get; private set; }
        public SimpleCommand<object, object> MaximizeCommand { get; private set; }
        public SimpleCommand<object, object> SaveFileSettingsCommand { get; private set; }
        public SimpleCommand<object, object> LoadFileSettingsCommand { get; private set; }
        public SimpleCommand<object, object> UninstallDevicesCommand { get; private set; }
        public SimpleCommand<object, object> DefaultSettingsCommand { get; private set; }
        public SimpleCommand<object, object> SaveSettingsCommand { get; private set; }
        public SimpleCommand<object, object> SaveAuxConfig { get; private set; }
        public SimpleCommand<object, object> LoadAuxConfig { get; private set; }
        public SimpleCommand<object, object> LoadSettingsCommand { get; private set; }

        public SimpleCommand<object, object> CalibrateCommand { get; private set; }
        public SimpleCommand<object, object> ShowLastErrorCommand { get; private set; }
        public SimpleCommand<object, object> ReadFlashCalibrationCommand { get; private set; }
        public SimpleCommand<object, object> WriteFlashCalibrationCommand { get; private set; }
        public SimpleCommand<object, object> RequestSetupCommand { get; private set; }
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// MEF builds the view model through this constructor and supplies each of the five service
        /// parameters as an import.
        /// </summary>
        [ImportingConstructor]
        public MainWindowViewModel(
            IViewAwareStatus viewAwareStatusService,
            IMessageBoxService messageBoxService,
            ISaveFileService saveFileService,
            IOpenFileService openFileService,
            IUIVisualizerService uiVisualizerService)
        {
            this.messageBoxService = messageBoxService;
            this.uiVisualizerService = uiVisualizerService;
            this.saveFileService = saveFileService;
            this.openFileService = openFileService;
            this.viewAwareStatusService = viewAwareStatusService;

            // A CancellationToken is a struct tied to its source. Cancelling tokenSource cancels
            // this copy, but assigning a new source to tokenSource later would not update it.
            token = tokenSource.Token;

            // Enum.GetValues returns members sorted by their underlying value, so this list holds
            // every DrawMode in value order.
            DrawModes = Enum.GetValues(typeof(DrawMode)).Cast<DrawMode>().ToList();
            // Take(3) keeps only the three lowest-valued AuxPortFunction members, so any member
            // with a higher value is absent from ComPortFunctions. If the enum had fewer than
            // three members, Take would return them all.
            ComPortFunctions = Enum.GetValues(typeof(AuxPortFunction)).Cast<AuxPortFunction>().Take(3).ToList();

            // testBarIndex numbers the visible tests from 1. It is raised before each view model
            // is created, but only when the state is not Hidden, so a hidden test shares the index
            // of the last visible one, or 0 if none came before. Example: Version Active,
            // Configuration Hidden and Visibility Active give indexes 1, 1 and 2.
            int testBarIndex = 0;
            // lastTestState carries over from test to test. It is overwritten only when a key
            // holds a valid member name, so a missing or invalid key gives that test the previous
            // test's state, and Active for the first test. Example: VersionTest set to Hidden with
            // no ConfigurationTest key makes both tests Hidden and leaves testBarIndex at 0.
            TestState lastTestState = TestState.Active;
            // The null check comes first because Enum.IsDefined throws ArgumentNullException on a
            // null value. For a string, IsDefined matches member names case-sensitively, so a
            // numeric string such as "2" fails, and any value that passes parses below without
            // throwing.
            if(ConfigurationManager.AppSettings.Get("VersionTest") != null && Enum.IsDefined(typeof(TestState), ConfigurationManager.AppSettings.Get("VersionTest")))
            {
                lastTestState = (TestState)Enum.Parse(typeof(TestState), ConfigurationManager.AppSettings.Get("VersionTest"));
            }
            if(lastTestState != TestState.Hidden)
            {
                ++testBarIndex;
            }
            testVersionVM = new TestVersionViewModel(testBarIndex, lastTestState);

            if (ConfigurationManager.AppSettings.Get("ConfigurationTest") != null && Enum.IsDefined(typeof(TestState), ConfigurationManager.AppSettings.Get("ConfigurationTest")))
            {
                lastTestState = (TestState)Enum.Parse(typeof(TestState), ConfigurationManager.AppSettings.Get("ConfigurationTest"));
            }
            if (lastTestState != TestState.Hidden)
            {
                ++testBarIndex;
            }
            testConfigurationVM = new TestConfigurationViewModel(testBarIndex, lastTestState);

            if (ConfigurationManager.AppSettings.Get("VisibilityTest") != null && Enum.IsDefined(typeof(TestState), ConfigurationManager.AppSettings.Get("VisibilityTest")))
            {
                lastTestState = (TestState)Enum.Parse(typeof(TestState), ConfigurationManager.AppSettings.Get("VisibilityTest"));
            }
            if (lastTestState != TestState.Hidden)
            {
                ++testBarIndex;
            }
            // Unlike the version and configuration view models, which get only an index and a
            // state, the visibility view model also receives the visualizer service and this main
            // view model.
            testVisibilityVM = new TestVisibilityViewModel(this.uiVisualizerService,this, testBarIndex, lastTestState);

            if (ConfigurationManager.AppSettings.Get("TapTest") != null && Enum.IsDefined(typeof(TestState), ConfigurationManager.AppSettings.Get("TapTest")))
            {
                lastTestState = (TestState)Enum.Parse(typeof(TestState), ConfigurationManager.AppSettings.Get("TapTest"));
            }
            if (lastTestState != TestState.Hidden)
            {
                ++testBarIndex;
            }
            // The tap and draw view models both receive the view-aware, visualizer and message box
            // services ahead of their index and state.
            testTapVM = new TestTapViewModel(viewAwareStatusService, uiVisualizerService, messageBoxService, testBarIndex, lastTestState);

            if (ConfigurationManager.AppSettings.Get("DrawTest") != null && Enum.IsDefined(typeof(TestState), ConfigurationManager.AppSettings.Get("DrawTest")))
            {
                lastTestState = (TestState)Enum.Parse(typeof(TestState), ConfigurationManager.AppSettings.Get("DrawTest"));
            }
            if (lastTestState != TestState.Hidden)
            {
                ++testBarIndex;
            }
            testDrawVM = new TestDrawViewModel(viewAwareStatusService,uiVisualizerService, messageBoxService, testBarIndex, lastTestState);

            // The upgrade view model takes no test index or state and is created only after all
            // five test view models exist.
            upgradeVM = new UpgradeViewModel(uiVisualizerService, messageBoxService, openFileService);

            // Both calibration view models read Settings.ScreenCalibrationMargin at this point in
            // construction. The touch view model also takes a false flag, which the stylus one
            // does not.
            touchCalibrationVM = new TouchCalibrationViewModel(uiVisualizerService, messageBoxService, Settings.ScreenCalibrationMargin, false);
            stylusCalibrationVM = new StylusCalibrationViewModel(uiVisualizerService, messageBoxService, Settings.ScreenCalibrationMargin);

            // Dispatcher.CurrentDispatcher returns the dispatcher of the thread running this
            // constructor and creates one if that thread has none. The stored dispatcher therefore
            // belongs to whichever thread builds the view model.
            dispatcher = Dispatcher.CurrentDispatcher;
            // These handlers run only when the view raises ViewLoaded or ViewUnloaded. While they
            // stay attached, the status service holds a reference to this view model.
            this.viewAwareStatusService.ViewLoaded += ViewAwareStatusService_ViewLoaded;
            this.viewAwareStatusService.ViewUnloaded += ViewAwareStatusService_ViewUnLoaded;

            // Where two delegates are passed, the first is the CanExecute test and the second the
            // action. Commands built with one delegate are given only an action.
            ToggleLogCommand = new SimpleCommand<object, object>(CanExecuteToggleLogCommand, ExecuteToggleLogCommand);
            ToggleThicknessCommand = new SimpleCommand<object, object>(CanExecuteToggleThicknessCommand, ExecuteToggleThicknessCommand);
            // Unlike the two toggles above it, ToggleStylusCommand is built without a CanExecute
            // delegate.
            ToggleStylusCommand = new SimpleCommand<object, object>(ExecuteToggleStylusCommand);

            AboutCommand = new SimpleCommand<object, object>(ExecuteAboutCommand);
            XMLConverterPopupCommand = new SimpleCommand<object, object>(ExecuteXMLConverterPopupCommand);
            DrawPopupCommand = new SimpleCommand<object, object>(ExecuteDrawPopupCommand);
            MaximizeCommand = new SimpleCommand<object, object>(CanExecuteMaximizeCommand, ExecuteMaximizeCommand);
            SetPowerCommand = new SimpleCommand<object, object>(ExecuteSetPowerCommand);
            MouseDownCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteMouseDownCommand);
            WizardPopupHideCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteWizardPopupHideCommand);
            PrintCommand = new SimpleCommand<object, object>(ExecutePrintCommand);
            // Adding a virtual button has a CanExecute test for each port, while removing one has
            // none.
            AddCom1VirtualButton = new SimpleCommand<object, object>(CanExecuteAddCom1VirtualButton, ExecuteAddCom1VirtualButton);
            RemoveCom1VirtualButton = new SimpleCommand<object, object>(ExecuteRemoveCom1VirtualButton);
            AddCom2VirtualButton = new SimpleCommand<object, object>(CanExecuteAddCom2VirtualButton, ExecuteAddCom2VirtualButton);
            RemoveCom2VirtualButton = new SimpleCommand<object, object>(ExecuteRemoveCom2VirtualButton);

            AuxPortFunctionChanged = new SimpleCommand<object, EventToCommandArgs>(ExecuteAuxPortFunctionChanged);
            ComPortFunctionChanged = new SimpleCommand<object, EventToCommandArgs>(ExecuteComPortFunctionChanged);

            UninstallDevicesCommand = new SimpleCommand<object, object>(ExecuteUninstallDevicesCommand);

            CancelTasksCommand = new SimpleCommand<object, object>(ExecuteCancelTasksCommand);

            DialogAsyncCloseCommand = new SimpleCommand<object, object>(ExecuteDialogAsyncCloseCommand);

            SaveFileSettingsCommand = new SimpleCommand<object, object>(ExecuteSaveFileSettingsCommand);
            LoadFileSettingsCommand = new SimpleCommand<object, object>(ExecuteLoadFileSettingsCommand);
            // Default, save and load all use CanExecuteSaveSettingsCommand, so the same test
            // enables or disables all three together.
            DefaultSettingsCommand = new SimpleCommand<object, object>(CanExecuteSaveSettingsCommand, ExecuteDefaultSettingsCommand);
            SaveSettingsCommand = new SimpleCommand<object, object>(CanExecuteSaveSettingsCommand, ExecuteSaveSettingsCommand);
            LoadSettingsCommand = new SimpleCommand<object, object>(CanExecuteSaveSettingsCommand, ExecuteLoadSettingsCommand);

            ReadFlashCalibrationCommand = new SimpleCommand<object, object>(ExecuteReadFlashCalibrationCommand);
            WriteFlashCalibrationCommand = new SimpleCommand<object, object>(ExecuteWriteFlashCalibrationCommand);
            RequestSetupCommand = new SimpleCommand<object, object>(ExecuteRequestSetupCommand);

            CalibrateCommand = new SimpleCommand<object, object>(ExecuteCalibrateCommand);

            ShowLedDataCommand = new SimpleCommand<object, object>(ExecuteShowLedDataCommand);
            ShowLastErrorCommand = new SimpleCommand<object, object>(ExecuteShowLastErrorCommand);
            ExportCalibrationCommand = new SimpleCommand<object, object>(ExecuteExportCalibrationCommand);
            ImportCalibrationCommand = new SimpleCommand<object, object>(ExecuteImportCalibrationCommand);
            ClearDrawControlCommand = new SimpleCommand<object, object>(ExecuteClearDrawControlCommand);
            ShowStencilPopupCommand = new SimpleCommand<object, object>(ExecuteShowStencilPopupCommand);

            // Each of the five view-switching commands is paired with its own CanExecute test.
            SettingsViewCommand = new SimpleCommand<object, object>(CanExecuteSettingsViewCommand, ExecuteSettingsViewCommand);
            DiagnosticViewCommand = new SimpleCommand<object, object>(CanExecuteDiagnosticViewCommand, ExecuteDiagnosticViewCommand);
            TestViewCommand = new SimpleCommand<object, object>(CanExecuteTestViewCommand, ExecuteTestViewCommand);
            TestReportCommand = new SimpleCommand<object, object>(CanExecuteTestReportCommand, ExecuteTestReportCommand);
            UpgradeViewCommand = new SimpleCommand<object, object>(CanExecuteUpgradeViewCommand, ExecuteUpgradeViewCommand);

            // StartTestCommand has a CanExecute test; StopTestCommand is built with none.
            StartTestCommand = new SimpleCommand<object, object>(CanExecuteStartTestCommand, ExecuteStartTestCommand);
            StopTestCommand = new SimpleCommand<object, object>(ExecuteStopTestCommand);

            TouchWindowsEnableDataToggleCommand = new SimpleCommand<object, object>(ExecuteTouchWindowsEnableDataToggleCommand);
            TouchWindowsEnablePipeToggleCommand = new SimpleCommand<object, object>(ExecuteTouchWindowsEnablePipeToggleCommand);
            TouchTelreroEnableDataToggleCommand = new SimpleCommand<object, object>(ExecuteTouchTelreroEnableDataToggleCommand);
            TouchTelreroEnablePipeToggleCommand = new SimpleCommand<object, object>(ExecuteTouchTelreroEnablePipeToggleCommand);
            MouseEnableDataToggleCommand = new SimpleCommand<object, object>(ExecuteMouseEnableDataToggleCommand);
            MouseEnablePipeToggleCommand = new SimpleCommand<object, object>(ExecuteMouseEnablePipeToggleCommand);
            MouseRightClickToggleCommand = new SimpleCommand<object, object>(ExecuteMouseRightClickToggleCommand);
            ResetTouchTransformCommand = new SimpleCommand<object, object>(ExecuteResetTouchTransformCommand);
            CalibrateTouchesCommand = new SimpleCommand<object, object>(ExecuteCalibrateTouchesCommand);
            CalibrateStylusCommand = new SimpleCommand<object, object>(ExecuteCalibrateStylusCommand);
            TouchMacTransformEnableToggleCommand = new SimpleCommand<object, object>(ExecuteTouchMacTransformEnableToggleCommand);
            ResetRegionsMaskCommand = new SimpleCommand<object, object>(ExecuteResetRegionsMaskCommand);
            InputSerialCommand = new SimpleCommand<object, object>(ExecuteInputSerialCommand);

            // The draw-delay command runs an empty lambda, so executing it has no effect.
            DrawDelayFiredCommand = new SimpleCommand<object, object>(input => { });
            LEDViewFiredCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteLEDViewFiredCommand);

            TLGripMovedCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteTLGripMovedCommand);
            TLGripDownCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteTLGripDownCommand);
            TLGripUpCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteTLGripUpCommand);
            AdvancedChangePageCommand = new SimpleCommand<object, object>(ExecuteAdvancedChangePageCommand);
            InputCMNameCommand = new SimpleCommand<object, object>(ExecuteInputCMNameCommand);

            //Save Settings
            CloseSaveSettingsCommand = new SimpleCommand<object, object>(ExecuteCloseSaveSettingsCommand);

            //Icon
            TaskbarIconClosePopupCommand = new SimpleCommand<object, object>(ExecuteTaskbarIconClosePopupCommand);
            TaskbarIconProfileSelectedCommand = new SimpleCommand<object, object>(ExecuteTaskbarIconProfileSelectedCommand);

            LoadAuxConfig = new SimpleCommand<object, object>(ExecuteLoadAuxConfig);
            SaveAuxConfig = new SimpleCommand<object, object>(ExecuteSaveAuxConfig);

            // This assigns a new, empty List<Camera> through the CameraConfiguration property
            // rather than writing the cameraConfiguration field directly.
            CameraConfiguration = new List<Camera>();

            // The version of the assembly that contains this view model, read through reflection
            // once at construction.
            appVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // Each handler is registered on the shared Mediator.Instance under a string key with a
            // typed payload. Only a message sent under the same key, with a matching payload type,
            // reaches the named sink.
            Mediator.Instance.RegisterHandler<CameraViewModel>("CameraSelectedMessage", CameraSelectedMessageSink);
            Mediator.Instance.RegisterHandler<ITest>("TestCompleteMessage", TestCompleteMessageSink);
            Mediator.Instance.RegisterHandler<bool>("RequestSetupMessage", RequestSetupMessageSink);
            Mediator.Instance.RegisterHandler<bool>("RequestResetMessage", RequestResetMessageSink);
            Mediator.Instance.RegisterHandler<bool>("UpgradeExecuteCommandMessage", UpgradeExecuteCommandMessageSink);
            Mediator.Instance.RegisterHandler<bool>("UpgradeStartedMessage", UpgradeStartedMessageSink);
            Mediator.Instance.RegisterHandler<TouchCalibrationViewModel>("TouchCalibrationCompleteMessage", TouchCalibrationCompleteMessageSink);
            Mediator.Instance.RegisterHandler<StylusCalibrationViewModel>("StylusCalibrationCompleteMessage", StylusCalibrationCompleteMessageSink);
            Mediator.Instance.RegisterHandler<SettingsModel>("SaveWizardConfigurationDataMessage", SaveWizardConfigurationDataMessageSink);

            
            // Attaching the handler does not start the worker. BgWorker_DoWork runs on a
            // thread-pool thread only after RunWorkerAsync is called.
            bgWorker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
            
            EnableFlyoutCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteEnableFlyoutCommand);
            GetShape = new SimpleCommand<object, EventToCommandArgs>(ExecuteGetShape);
            //what is possible
            ScreenRotationList = new List<ScreenRotationMode>();
            // The four orientations are added in this order, and index 0, landscape, becomes the
            // starting rotation. That starting value is assigned to the currentScreenRotation
            // field directly, bypassing any property setter.
            ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.Landscape, "landscape"));
            ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.Portrait, "portrait"));
            ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.LandscapeFlipped, "landscape_flipped"));
            ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.PortraitFlipped, "portrait_flipped"));
            //standard values
            currentScreenRotation = ScreenRotationList[0];

            // Adds one profile name per SettingsProfile member, in enum value order, using each
            // member's description text rather than its identifier.
            foreach (SettingsProfile e in Enum.GetValues(typeof(SettingsProfile)))
            {
                string name = e.GetDescription();
                ProfileList.Add(name);
            }
            //Initialize Default Profile
            SettingsModel.CurrentProfile = SettingsProfile.Default.GetDescription();

            // SettingsModel.CurrentProfile is static and was set just above to the Default
            // profile's description. It therefore holds that value when the advanced configuration
            // pages are created here, after all the commands and lists above exist.
            CreateAdvancedConfigPages();
        }
        #endregion
    }
}
