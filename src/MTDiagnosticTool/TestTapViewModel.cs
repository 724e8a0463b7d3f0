/*
 * Runs the tap test: it reads dot positions from the connected media's XML config, shows them in a
 * popup and requires them to be tapped in order before a countdown ends.
 * InitialiseViewAwareService hooks view load and unload and creates a one-second timer.
 * StartTestCommand sets Running and shows the popup; its load runs InitVars, which parses the
 * dots, starts the first one blinking and starts the timer. Each tap reaches DotTapMessageSink
 * through the Mediator. Any early end goes through CloseWindowCommand, which records a reason;
 * unloading the view then passes that reason to Fail, which acts only while the test is Running.
 */
namespace MTDiagnosticTool
{
    using Cinch;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Xml;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.ComponentModel.Composition;
    using Telrero.USBLib;
    using System.Windows.Threading;
    using MTDiagnosticTool.Helpers;
    using System.Windows.Media.Animation;
    using MEFedMVVM.ViewModelLocator;

    /// <summary>
    /// View model of the tap test
    /// </summary>
    [ExportViewModel("TestTapViewModel")]
    class TestTapViewModel : ViewModelBase, ITest, IViewStatusAwareInjectionAware
    {
        #region Members
        /// <summary>
        /// Injected 
        /// </summary>
        IMessageBoxService messageBoxService;
        IUIVisualizerService uiVisualizerService;
        IViewAwareStatus viewAwareStatusService;

        /// <summary>
        /// Test length in seconds; InitVars replaces the starting 60 with
        /// SettingsModel.TestTimeout.
        /// </summary>
        int MYTIMEOUT = 60;
        /// <summary>
        /// Elapsed test time; each timer tick adds one second.
        /// </summary>
        TimeSpan timeout = new TimeSpan(0);
        double timeRemaining;
        bool isChecked = true;
        string name = "Test";
        Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();
        DispatcherTimer timer;
        /// <summary>
        /// Replaced by the constructor's id argument.
        /// </summary>
        int id = 4;
        bool useRadius = true;
        TestStatus status;
        string message = "";
        /// <summary>
        /// Reason handed to Fail when the view unloads. CloseWindowCommand sets it, and InitVars
        /// resets it to "Closed Window" so that a plain close still reports a reason.
        /// </summary>
        string failMessage = "";
        ObservableCollection<Dot> dots;
        /// <summary>
        /// Number of correct taps so far. Dot ids start at 1, so this is also the index in Dots of
        /// the next dot to tap.
        /// </summary>
        int completedDots = 0;
        bool canStart = false;
        bool isShowing;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor which accepts services to be injected
        /// </summary>
        /// <param name="messageBoxService">IMessageBoxService injected</param>
        /// <param name="uiVisualizerService">IUIWindowService injected</param>
        [ImportingConstructor]
        public TestTapViewModel(IViewAwareStatus viewAwareStatusService, IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService, int id, TestState ts)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;
            this.viewAwareStatusService = viewAwareStatusService;
            this.Id = id;
            this.Name = "Tap Test";
            this.Dots = new ObservableCollection<Dot>();

            //Commands
            //
            this.StartTestCommand = new SimpleCommand<object, object>(ExecuteStartTestCommand);
            this.CloseWindowCommand = new SimpleCommand<object, object>(ExecuteCloseWindowCommand);
            this.DisableTestCommand = new SimpleCommand<object, object>(ExecuteDisableTestCommand);
            this.TouchDownCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteTouchDownCommand);
            // Set on the field without a change notification; InitVars later sets it through the
            // property.
            this.timeRemaining = MYTIMEOUT;

            // Both pairs start as the primary screen size in WPF device-independent units. The
            // Pixels pair keeps that value, while ScreenWidth and ScreenHeight may be replaced
            // below.
            this.ScreenWidth = ScreenWidthPixels = SystemParameters.PrimaryScreenWidth;
            this.ScreenHeight = ScreenHeightPixels = SystemParameters.PrimaryScreenHeight;

            // When EdidHelper has settings, the physical display size replaces ScreenWidth and
            // ScreenHeight. ParseMedia then passes the physical size together with the pixel size
            // to Utility.MillimetersToPixels.
            if (EdidHelper.HasSettings)
            {
                this.ScreenHeight = EdidHelper.PhysicalHeight;
                this.ScreenWidth = EdidHelper.PhysicalWidth;


            }

            this.State = ts;

            // An Inactive test starts unchecked; otherwise IsChecked keeps its default of true.
            if (ts == TestState.Inactive)
            {
                this.IsChecked = false;
            }

            // Every DotTapMessage broadcast by a dot is delivered to DotTapMessageSink.
            Mediator.Instance.RegisterHandler("DotTapMessage", new Action<Dot>(DotTapMessageSink));
        }


       

        #endregion

        #region IViewAwareStatus Members
        /// <summary>
        /// IViewAwareInitialiser implmentation
        /// </summary>
        public IViewAwareStatus ViewAwareStatusService
        {
            get { return viewAwareStatusService; }
            private set
            {
                viewAwareStatusService = value;
            }
        }
        #endregion


        public TestState State { get; set; }
        /// <summary>
        /// Physical display size when EDID settings exist; otherwise the same as the Pixels pair.
        /// </summary>
        public double ScreenWidth { get; set; }
        public double ScreenHeight { get; set; }
        public double ScreenWidthPixels { get; set; }
        public double ScreenHeightPixels { get; set; }

        #region Binding Properties
        /// <summary>
        /// Touch down on the background command for popup window
        /// </summary>
        public SimpleCommand<object, EventToCommandArgs> TouchDownCommand{get;set;}
        /// <summary>
        /// Start test command for popup window
        /// </summary>
        public SimpleCommand<object, object> StartTestCommand { get; set; }
        /// <summary>
        /// Close window command for the popup window
        /// </summary>
        public SimpleCommand<object, object> CloseWindowCommand { get; private set; }
        /// <summary>
        /// Disable command for the popup window
        /// </summary>
        public SimpleCommand<object, object> DisableTestCommand { get; private set; }

        /// <summary>
        /// Test id, bind to source
        /// </summary>
        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                // Each setter raises PropertyChanged even when the value is unchanged.
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        public bool IsShowing
        {
            get { return isShowing; }
            set
            {
                isShowing = value;
                NotifyPropertyChanged(isShowingChangeArgs);
            }
        }

        /// <summary>
        /// The collection of dots in this test - bind to source
        /// </summary>
        public ObservableCollection<Dot> Dots
        {
            get { return dots; }
            set
            {
                dots = value;
                NotifyPropertyChanged(dotsChangeArgs);
            }
        }

        /// <summary>
        /// The Completed Dots so far
        /// </summary>
        public int CompletedDots
        {
            get { return completedDots; }
            set
            {
                completedDots = value;
                NotifyPropertyChanged(completedDotsChangeArgs);
            }
        }

        /// <summary>
        /// InitVars sets this false, and the first timer tick sets it true.
        /// </summary>
        public bool CanStart
        {
            get { return canStart; }
            set
            {
                        canStart = value;
                NotifyPropertyChanged(canStartChangeArgs);
            }
        }

        /// <summary>
        /// Time remaining
        /// </summary>
        public double TimeRemaining
        {
            get { return timeRemaining; }
            set
            {
                timeRemaining = value;
                NotifyPropertyChanged(timeRemainingChangeArgs);
            }
        }

        public Dictionary<int, SensorBarViewModel> SensorBars
        {
            get { return sensorBars; }
            set
            {
                sensorBars = value;
                NotifyPropertyChanged(sensorBarsChangeArgs);
            }
        }

        public TestStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged(statusChangeArgs);
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                NotifyPropertyChanged(isCheckedChangeArgs);
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyPropertyChanged(nameChangeArgs);
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                NotifyPropertyChanged(messageChangeArgs);
            }
        }
        #endregion


        #region Message Sinks
        /// <summary>
        /// Dot Mediator message sink - fired when a dot is tapped
        /// </summary>
        /// <param name="dot"></param>
        [MediatorMessageSink("DotTapMessage")]
        private void DotTapMessageSink(Dot dot)
        {
            // Example with three dots: tapping dot 1 makes CompletedDots 1 and starts dot 2
            // blinking. Tapping dot 3 next makes CompletedDots 2, which differs from id 3, so the
            // test closes with "Sequence out of order". Tapping dot 3 in its turn makes
            // CompletedDots 3 and passes the test.
            Dot nextDot = null;

            // Once the test has failed, further taps are ignored.
            if (Status == TestStatus.Failed)
            {
                return;
            }

            //stop blinking dot
            dot.IsBlinking = false;

            //inc completed dots
            CompletedDots++;
            
            if (CompletedDots < Dots.Count)
            {
                nextDot = Dots[CompletedDots];
            }

            //start next dot blinking
            if (nextDot != null && Status != TestStatus.Failed)
            {
                nextDot.IsBlinking = true;
            }

                // This check runs after the next dot has already started blinking, so an
                // out-of-order tap still moves the blinking forward before the window closes.
                if (CompletedDots != dot.Id)
                {
                    CloseWindowCommand.Execute("Sequence out of order");
                    return;
                }

            //if last one then success
            if (CompletedDots >= Dots.Count && (Status == TestStatus.Running || Status == TestStatus.Idle))
            {

                // Status becomes Passed before the popup closes, so the Fail call made on unload
                // finds the test no longer Running and reports nothing.
                Status = TestStatus.Passed;
                Message = "Passed";
                Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
               CloseActivePopUpCommand.Execute(true);
            }
        }
        #endregion

        /// <summary>
        /// Does nothing unless the test is Running, so repeated unloads or a close after a pass
        /// leave the result alone. Answering Yes restarts through StartTestCommand: by then the
        /// view has unloaded and IsShowing is false, so the popup is shown again. Answering No
        /// reports completion and closes.
        /// </summary>
        private void Fail(string msg)
        {
            if (Status == TestStatus.Running)
            {
                Status = TestStatus.Failed;
                Message = msg;
                
                if(messageBoxService.ShowYesNo("Test failed due to: " + msg + " Try Again?", CustomDialogIcons.Question)== CustomDialogResults.Yes)
                {
                        StartTestCommand.Execute(null);
                }
                else
                {
                 Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                 CloseActivePopUpCommand.Execute(true);
                }
            }
        }

        #region ViewAwareControl Notifications
        /// <summary>
        /// Runs each time the popup loads or is restarted in place. If ParseMedia fails, Message
        /// shows the reason CloseWindowCommand recorded and the timer does not start; when the view
        /// is not a TestTapPopup, Message instead shows whatever reason was last stored.
        /// </summary>
        private void InitVars()
        {
            IsShowing = true;
            if (!ParseMedia())
            {
                Message = failMessage;

                return;
            }

            failMessage = "Closed Window";
            CompletedDots = 0;
            // The first dot blinks to show where to start.
            Dots.First().IsBlinking = true;
            CanStart = false;

            //Settings
            //
            SettingsModel s = new SettingsModel();
            // The timeout is read from settings on every start, so a changed setting applies to
            // the next run.
            MYTIMEOUT = s.TestTimeout;

            //timer reset
            //

            timeout = new TimeSpan(0);
            TimeRemaining = MYTIMEOUT;
            timer.Start();
        }

        /// <summary>
        /// The timer stops and its Tick handler is removed before Fail runs, so no tick fires while
        /// the Yes/No dialog is open. Only InitialiseViewAwareService adds the handler again.
        /// </summary>
        private void ViewAwareStatusService_ViewUnloaded()
        {
            IsShowing = false;
            timer.Stop();
            timer.Tick -= new System.EventHandler(OnTimerTick);
            Fail(failMessage);
        }

        private void ViewAwareStatusService_ViewLoaded()
        {
            InitVars();
        }

        #endregion

        #region Timer Tick
        private void OnTimerTick(object o, EventArgs e)
        {
            // With MYTIMEOUT 60, the 60th tick makes TimeRemaining 0 and closes the window with
            // "Time Expired".
            timeout = timeout.Add(TimeSpan.FromSeconds(1));

            TimeRemaining = MYTIMEOUT - timeout.TotalSeconds ;

            if (TimeRemaining <= 0)
            {
                //We have timed out - close the window
                CloseWindowCommand.Execute("Time Expired");
            }

            // TimeSpan.Seconds is only the seconds component (0 to 59), but it is already 1 after
            // the first tick, so CanStart turns true one second in.
            if (timeout.Seconds > 0)
            {
                CanStart = true;
            }
        }

        #endregion

        #region Button Events

        /// <summary>
        /// Any tap on the background ends the test and records "Clicked Background" as the reason.
        /// </summary>
        private void ExecuteTouchDownCommand(EventToCommandArgs e)
        {
            CloseWindowCommand.Execute("Clicked Background");
        }


        #endregion


        #region IViewAwareInjection Interface

        /// <summary>
        /// Must run before a test starts, because InitVars, ExecuteDisableTestCommand and the
        /// unload handler all use the timer created here.
        /// </summary>
        public void InitialiseViewAwareService(
            IViewAwareStatus viewAwareStatusService)
        {
            //Get a ref to the View aware service
            this.ViewAwareStatusService = viewAwareStatusService;

            //Setup the subscribtion/listening to the view aware servivce messages
            this.ViewAwareStatusService.ViewLoaded += new Action(ViewAwareStatusService_ViewLoaded);
            this.ViewAwareStatusService.ViewUnloaded += new Action(ViewAwareStatusService_ViewUnloaded);

            //create the timer
            timer = new DispatcherTimer();
            // A DispatcherTimer ticks on its dispatcher's thread, so OnTimerTick can update bound
            // properties directly.
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += new EventHandler(OnTimerTick);
        }
        #endregion

        #region Command Handlers

        /// <summary>
        /// Idle makes a later Fail do nothing, because Fail acts only while Running.
        /// </summary>
        private void ExecuteDisableTestCommand(object args)
        {
            Status = TestStatus.Idle;
            timer.Stop();
        }

        /// <summary>
        /// Picks the config file from the connected device's trimmed media name and its major and
        /// minor revision, with the "_config" suffix. It fills Dots from the file and returns
        /// false, after closing the window with a reason, when the file is missing, empty or
        /// unreadable.
        /// </summary>
        private bool ParseMedia()
        {
            string configFile = XMLConfigReader.Instance.GetConfigurationFile(
                TelreroUSB.Instance.MediaName.Trim(),
                TelreroUSB.Instance.MajorRevision,
                TelreroUSB.Instance.MinorRevision,
                "_config");

            if (string.IsNullOrEmpty(configFile))
            {
                CloseWindowCommand.Execute("Configuration file not found");
                return false;
            }

            //parse media info into dots
            //
            TestTapPopup popup = ViewAwareStatusService.View as TestTapPopup;

            if (popup == null)
            {
                return false;
            }

            XmlReader reader = XmlReader.Create(configFile);

            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(reader);

                XmlElement root = doc.DocumentElement;

                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(doc.NameTable);

                // The "tt" prefix maps to the config's namespace URI, so the XPath finds a
                // TapTestConfig element in that namespace anywhere under the root.
                xmlnsManager.AddNamespace("tt", "urn:mtdiagnostic_app");

                // If no TapTestConfig element exists, the next line throws inside the try and the
                // test ends with "Config parse error".
                XmlNode tapTestNode = root.SelectSingleNode("descendant::tt:TapTestConfig", xmlnsManager);
 
                if (tapTestNode.ChildNodes.Count < 1)
                {
                    reader.Close();
                    CloseWindowCommand.Execute("No Dot nodes in config file");
                    return false;
                }

                // Dots is cleared before refilling, so a retry does not duplicate dots.
                Dots.Clear();

                int i = 0;

                foreach (XmlNode node in tapTestNode.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Comment)
                    {
                        // Ids count from 1 in document order and skip comment nodes;
                        // DotTapMessageSink relies on each dot's id equalling its position plus
                        // one.
                        Dot d = new Dot(++i);

                        // The invariant culture makes "0.5" parse the same on every locale. A
                        // missing attribute or a bad number throws and ends in the catch below.
                        d.Width = Double.Parse(node.Attributes["Width"].Value,
                                System.Globalization.CultureInfo.InvariantCulture);

                        d.Height = Double.Parse(node.Attributes["Height"].Value,
                               System.Globalization.CultureInfo.InvariantCulture);

                        // X is a fraction of the popup width: "0.25" on a 1920-wide popup gives
                        // 480.
                        d.X = Double.Parse(node.Attributes["X"].Value,
                            System.Globalization.CultureInfo.InvariantCulture) * popup.ActualWidth;

                        d.Y = Double.Parse(node.Attributes["Y"].Value,
                            System.Globalization.CultureInfo.InvariantCulture) * popup.ActualHeight;


                        //Physcial Attributes

                        if (node.Attributes["PhysicalX"] != null)
                        {
                            d.UseRadius = false;
                            d.X = Utility.MillimetersToPixels(Double.Parse(node.Attributes["PhysicalX"].Value,
                             System.Globalization.CultureInfo.InvariantCulture), ScreenWidthPixels, ScreenWidth);


                            if (d.X > ScreenWidthPixels || d.X < 0)
                            {
                                d.X = 0;
                            }

                            if (d.Width > ScreenWidthPixels || d.Width < 0)
                            {
                                d.Width = 50;
                            }
                        }

                        // Same rule vertically: Y falls back to 0 and Height to 50 when outside 0
                        // to ScreenHeightPixels.
                        if (node.Attributes["PhysicalY"] != null)
                        {
                            d.UseRadius = false;
                            d.Y = Utility.MillimetersToPixels(Double.Parse(node.Attributes["PhysicalY"].Value,
                                System.Globalization.CultureInfo.InvariantCulture), ScreenHeightPixels, ScreenHeight);

                            if (d.Y > ScreenHeightPixels || d.Y < 0)
                            {
                                d.Y = 0;
                            }

                            if (d.Height > ScreenHeightPixels || d.Height < 0)
                            {
                                d.Height = 50;
                            }
                        }

                        // PhysicalWidth and PhysicalHeight replace the size after the range checks
                        // above have run.
                        if (node.Attributes["PhysicalWidth"] != null)
                        {
                            d.UseRadius = false;
                            d.Width = Utility.MillimetersToPixels(Double.Parse(node.Attributes["PhysicalWidth"].Value,
                                System.Globalization.CultureInfo.InvariantCulture), ScreenWidthPixels, ScreenWidth);
                        }

                        if (node.Attributes["PhysicalHeight"] != null)
                        {
                            d.UseRadius = false;
                            d.Height = Utility.MillimetersToPixels(Double.Parse(node.Attributes["PhysicalHeight"].Value,
                                System.Globalization.CultureInfo.InvariantCulture), ScreenHeightPixels, ScreenHeight);
                        }

                        Dots.Add(d);
                    }
                }
            }
            catch
            {
                reader.Close();
                CloseWindowCommand.Execute("Config parse error");
                return false;
            }

            reader.Close();

            return true;
        }

        private void ExecuteStartTestCommand(object args)
        {
            // Running is set before the connection check and stays set when no device is
            // connected, in which case no popup is shown.
            Status = TestStatus.Running;

            if (!TelreroUSB.Instance.IsConnected)
            {
                return;
            }

            //Show dot popup window
            //
            if (!IsShowing)
            {
                // Shows the popup registered under "TestTapPopup" with this view model; its load
                // event then runs InitVars.
                uiVisualizerService.Show("TestTapPopup", this, false, null);
            }
            else
            {
                // When the popup is already open, the test restarts in place without reopening it.
                InitVars();
            }
        }

        private void ExecuteCloseWindowCommand(object args)
        {
            // The reason is stored before the popup closes, so the unload handler can pass it to
            // Fail.
            failMessage = (string)args;
            CloseActivePopUpCommand.Execute(true);
        }

        #endregion

        #region Static Change Args
        /// <summary>
        /// Each change-args instance is built once from a property expression and shared by every
        /// notification for that property.
        /// </summary>
        private static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.Id);
        private static PropertyChangedEventArgs isShowingChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.IsShowing);
        private static PropertyChangedEventArgs dotsChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.Dots);
        private static PropertyChangedEventArgs completedDotsChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.CompletedDots);
        private static PropertyChangedEventArgs canStartChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.CanStart);
        private static PropertyChangedEventArgs timeRemainingChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.TimeRemaining);
        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.SensorBars);
        private static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.Status);
        private static PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.IsChecked);
        private static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.Name);
        private static PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TestTapViewModel>(x => x.Message);
        #endregion
    }
}
