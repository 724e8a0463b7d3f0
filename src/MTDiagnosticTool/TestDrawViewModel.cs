/*
 * Runs a timed drawing test in a popup: the user presses the start region, drags through the
 * numbered regions 0 to 7, and releases after reaching the last one. Loading the view resets the
 * run from the XML DrawTestConfig and starts a one-second timer, and command handlers bound to
 * view events record the regions visited and the stroke points. Every abnormal outcome goes
 * through CloseWindowCommand, which stores a reason and closes the popup. The unload handler then
 * stops the timer and calls Fail, which only acts while Status is Running, so a passed run closes
 * without a failure prompt. Results leave through the Mediator "TestCompleteMessage".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Telrero.USBLib;
using Cinch;
using MEFedMVVM.ViewModelLocator;

using System.Windows.Media;
using MTDiagnosticTool.Helpers;
using NLog;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Polyline = System.Windows.Shapes.Polyline;

namespace MTDiagnosticTool {
    [ExportViewModel("TestDrawViewModel")]
    class TestDrawViewModel : ViewModelBase, ITest, IViewStatusAwareInjectionAware {

        /// <summary>
        /// The constructor's copy. View lookups and load events use the ViewAwareStatusService
        /// property, which is set in InitialiseViewAwareService.
        /// </summary>
        private IViewAwareStatus viewAwareStatusService;
        private IUIVisualizerService uiVisualizerService;
        private IMessageBoxService messageBoxService;
        /// <summary>
        /// Backing field for TimeRemaining. The constructor seeds it with MYTIMEOUT, and
        /// OnTimerTick recomputes it on every tick.
        /// </summary>
        private double timeRemaining;
        /// <summary>
        /// Created and hooked in InitialiseViewAwareService, then used by InitVars, the unload
        /// handler and DisableTestCommand, so that method must run before any of them.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Elapsed time of the current run. Each tick adds one second, and InitVars sets it back to
        /// zero.
        /// </summary>
        private TimeSpan timeout = new TimeSpan(0);
        /// <summary>
        /// Time limit in seconds. The 60 only seeds the constructor's countdown, because InitVars
        /// replaces it with the settings' TestTimeout before each run.
        /// </summary>
        private int MYTIMEOUT = 60;

        [ImportingConstructor]
        public TestDrawViewModel(IViewAwareStatus viewAwareStatusService, IUIVisualizerService uiVisualizerService,
            IMessageBoxService messageBoxService, int id, TestState ts) {

            this.viewAwareStatusService = viewAwareStatusService;
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;

            Id = id;
            Name = "Draw Test";
            State = ts;

            // A test created Inactive starts unchecked; any other state keeps the true default.
            if (ts == TestState.Inactive)
                IsChecked = false;

            timeRemaining = MYTIMEOUT;

            StartTestCommand = new SimpleCommand<object, object>(ExecuteStartTestCommand);
            StartVMFiredCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteStartVMFiredCommand);
            EnterVMFiredCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteEnterVMFiredCommand);
            MouseDownCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteMouseDownCommand);
            MouseUpCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteMouseUpCommand);
            MouseMoveCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteMouseMoveCommand);
            DisableTestCommand = new SimpleCommand<object, object>(ExecuteDisableTestCommand);
            CloseWindowCommand = new SimpleCommand<object, object>(ExecuteCloseWindowCommand);

            // Logical screen size, replaced below by the EDID physical size when settings exist.
            // ParseMedia passes ScreenWidth, together with the window width, to
            // Utility.MillimetersToPixels.
            ScreenWidth = SystemParameters.PrimaryScreenWidth;
            ScreenHeight = SystemParameters.PrimaryScreenHeight;

            // Use EDID data if it exists
            if (EdidHelper.HasSettings) {
                ScreenHeight = EdidHelper.PhysicalHeight;
                ScreenWidth = EdidHelper.PhysicalWidth;
            }
        }

        #region Fields

        /// <summary>
        /// Reason passed to Fail when the view unloads. CloseWindowCommand sets it, and InitVars
        /// resets it to "Closed Window", so a popup closed without a stated reason reports that.
        /// </summary>
        string failMessage = "";

        int id = 5;
        bool isChecked = true;
        string name = "Test";
        double fillerHeight = 100;
        double fillerWidth = 100;
        double totalWidth = 800;
        double stubbyHeights = 100;
        string message;

        Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();

        /// <summary>
        /// Stroke points in window coordinates, added on mouse down and mouse move and cleared by
        /// InitVars and CloseWindowCommand.
        /// </summary>
        ObservableCollection<Point> pointCollection = new ObservableCollection<Point>();

        /// <summary>
        /// True from a press on the start region until the mouse is released. Point capture and the
        /// out-of-bounds check both depend on it.
        /// </summary>
        bool lineStarted = false;

        bool startPressed = false;
        bool endPressed = false;

        /// <summary>
        /// Index of the region last entered. A value of -1 stands for a region whose command
        /// parameter is not a number, and it counts as out of bounds once a line has started.
        /// </summary>
        int currentSegment = 0;
        /// <summary>
        /// One flag for each of regions 0 to 7, and the test passes only when all eight are set.
        /// InitVars replaces the array for each run.
        /// </summary>
        bool[] segmentsCompleted = new bool[8];

        bool segmentsPass = false;
        /// <summary>
        /// Stays false until the first timer tick of a run, so every input handler ignores events
        /// during that first second.
        /// </summary>
        bool canStart = false;

        /// <summary>
        /// Size of each drawing region, read from the config by ParseMedia.
        /// </summary>
        Rect rect;

        bool isShowing = false;

        TestStatus status;
        #endregion

        #region Presentation Properties

        IViewAwareStatus ViewAwareStatusService { get; set; }

        public TestState State { get; set; }

        #endregion

        #region NotifyProperty Implementation

        public SimpleCommand<object, object> DisableTestCommand { get; private set; }
        public SimpleCommand<object, object> CloseWindowCommand { get; private set; }
        public SimpleCommand<object, object> StartTestCommand { get; set; }
        public SimpleCommand<object, EventToCommandArgs> StartVMFiredCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> MouseDownCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> MouseUpCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> MouseMoveCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> EnterVMFiredCommand { get; private set; }

        public double ScreenWidth { get; set; }
        public double ScreenHeight { get; set; }
        /// <summary>
        /// Taken from the window's ActualWidth and ActualHeight in InitVars, before ParseMedia
        /// sizes the layout from them.
        /// </summary>
        public double ScreenWidthPixels { get; set; }
        public double ScreenHeightPixels { get; set; }

        public double StubbyHeights {
            get { return stubbyHeights; }
            set {
                stubbyHeights = value;
                NotifyPropertyChanged(stubbyHeightsChangeArgs);
            }
        }

        public double TotalWidth {
            get { return totalWidth; }
            set {
                totalWidth = value;
                NotifyPropertyChanged(totalWidthChangeArgs);
            }
        }

        public double FillerHeight {
            get { return fillerHeight; }
            set {
                fillerHeight = value;
                NotifyPropertyChanged(fillerHeightChangeArgs);
            }
        }

        public double FillerWidth {
            get { return fillerWidth; }
            set {
                fillerWidth = value;
                NotifyPropertyChanged(fillerWidthChangeArgs);
            }
        }

        public int Id {
            get { return id; }
            set {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        public bool IsShowing {
            get { return isShowing; }
            set {
                isShowing = value;
                NotifyPropertyChanged(isShowingChangeArgs);
            }
        }

        public bool SegmentsPass {
            get { return segmentsPass; }
            set {
                segmentsPass = value;
                NotifyPropertyChanged(segmentsPassChangeArgs);
            }
        }

        public bool CanStart {
            get { return canStart; }
            set {
                canStart = value;
                NotifyPropertyChanged(canStartChangeArgs);
            }
        }

        public ObservableCollection<Point> Points {
            get { return pointCollection; }
            set {
                pointCollection = value;
                NotifyPropertyChanged(pointsChangeArgs);
            }
        }

        public int CurrentSegment {
            get { return currentSegment; }
            set {
                currentSegment = value;
                NotifyPropertyChanged(currentSegmentChangeArgs);
            }
        }

        public Rect Rect {
            get { return rect; }
            set {
                rect = value;
                NotifyPropertyChanged(rectChangeArgs);
            }
        }

        public double TimeRemaining {
            get { return timeRemaining; }
            set {
                timeRemaining = value;
                NotifyPropertyChanged(timeRemainingChangeArgs);
            }
        }

        public Dictionary<int, SensorBarViewModel> SensorBars {
            get { return sensorBars; }
            set {
                sensorBars = value;
                NotifyPropertyChanged(sensorBarsChangeArgs);
            }
        }

        public TestStatus Status {
            get { return status; }
            set {
                status = value;
                NotifyPropertyChanged(statusChangeArgs);
            }
        }

        public bool IsChecked {
            get { return isChecked; }
            set {
                isChecked = value;
                NotifyPropertyChanged(isCheckedChangeArgs);
            }
        }

        public string Name {
            get { return name; }
            set {
                name = value;
                NotifyPropertyChanged(nameChangeArgs);
            }
        }

        public string Message {
            get { return message; }
            set {
                message = value;
                NotifyPropertyChanged(messageChangeArgs);
            }
        }

        public bool StartPressed {
            get { return startPressed; }
            set {
                startPressed = value;
                NotifyPropertyChanged(startPressedChangeArgs);
            }
        }

        public bool EndPressed {
            get { return endPressed; }
            set {
                endPressed = value;
                NotifyPropertyChanged(endPressedChangeArgs);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Fail the draw test if the mouse was not released withing the end point
        /// </summary>
        private void Fail(string msg) {
            // Only a running test can fail. After a pass, Status is Passed, so the unload that
            // follows the popup closing does nothing here.
            if (Status == TestStatus.Running) {
                Status = TestStatus.Failed;
                Message = msg;

                // Yes restarts through StartTestCommand, which reopens the popup because the
                // unload handler has already cleared IsShowing. No reports the failed result to
                // the Mediator and closes.
                CustomDialogResults result = messageBoxService.ShowYesNo("Test failed due to: " + msg + " Try Again?", CustomDialogIcons.Question);
                if (result == CustomDialogResults.Yes) {
                    StartTestCommand.Execute(null);
                }
                else {
                    Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                    CloseActivePopUpCommand.Execute(true);
                }
            }
        }

        /// <summary>
        /// Runs after every popup close, whatever its cause. It stops the timer and unhooks the
        /// tick handler before failing with the stored reason.
        /// </summary>
        void ViewAwareStatusService_ViewUnloaded() {
            IsShowing = false;
            timer.Stop();
            timer.Tick -= OnTimerTick;
            Fail(failMessage);
        }

        /// <summary>
        /// Resets everything for a fresh run. If the view is not a TestDrawPopup or the config
        /// fails to parse, it returns before the timer starts, and IsShowing stays true.
        /// </summary>
        private void InitVars() {
            IsShowing = true;
            // Get the screen width and height in pixels so we can measure distances
            TestDrawPopup window = ViewAwareStatusService.View as TestDrawPopup;
            if (window == null)
                return;
            // These must be set before ParseMedia, which computes TotalWidth, StubbyHeights and
            // the unit conversions from them.
            ScreenWidthPixels = window.ActualWidth;
            ScreenHeightPixels = window.ActualHeight;

            // ParseMedia has already closed the window through CloseWindowCommand, which stored
            // the reason in failMessage, so Message shows that reason.
            if (!ParseMedia()) {
                // Something failed in parsing the media file
                Message = failMessage;
                return;
            }

            // Set only after a successful parse, so a parse-failure reason is not overwritten.
            failMessage = "Closed Window";

            // Cleanup from a previous run
            StartPressed = false;
            EndPressed = false;

            lineStarted = false;
            // Stays -1 until the start region is pressed.
            CurrentSegment = -1;
            segmentsCompleted = new bool[8];
            Points.Clear();

            SegmentsPass = false;
            CanStart = false;
            Points.Clear();
            // Reuses the stroke Polyline if it is already on the canvas. Otherwise a new one with
            // a black stroke and thickness 4 is created and added.
            if (window.canv.Children.Contains(window.Pol)) {
                window.pl.Points.Clear();
                window.Pol.Points.Clear();
            } else {
                window.pl.Points.Clear();
                window.Pol = new Polyline();
                window.Pol.Stroke = Brushes.Black;
                window.Pol.StrokeThickness = 4;
                window.canv.Children.Add(window.Pol);
            }

            // The timeout is read from the saved settings at each run, so a changed setting
            // applies from the next start.
            SettingsModel sm = new SettingsModel();
            MYTIMEOUT = sm.TestTimeout;
            timeout = new TimeSpan(0);
            TimeRemaining = MYTIMEOUT;
            timer.Start();
        }

        void ViewAwareStatusService_ViewLoaded() {
            InitVars();
        }

        /// <summary>
        /// Example: with MYTIMEOUT 60, the third tick gives timeout 3 s and TimeRemaining 57. The
        /// sixtieth tick gives 0 and closes the window with "Time Expired".
        /// </summary>
        private void OnTimerTick(object o, EventArgs e) {
            timeout = timeout.Add(TimeSpan.FromSeconds(1));
            TimeRemaining = MYTIMEOUT - timeout.TotalSeconds;
            
            if (TimeRemaining <= 0) {
                CloseWindowCommand.Execute("Time Expired");
            }

            // After the first tick timeout.Seconds is 1, which enables input for the run.
            if(timeout.Seconds > 0) {
                CanStart = true;
            }
        }

        #endregion

        #region IViewAwareStatusViewType

        /// <summary>
        /// Must run before the view loads, because the load handler starts the timer created here.
        /// </summary>
        public void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService) {
            // store ref & wire up view loaded events etc
            ViewAwareStatusService = viewAwareStatusService;
            ViewAwareStatusService.ViewLoaded += ViewAwareStatusService_ViewLoaded;
            ViewAwareStatusService.ViewUnloaded += ViewAwareStatusService_ViewUnloaded;

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += OnTimerTick;
        }

        #endregion

        /// <summary>
        /// True only when all eight region flags are set. The order in which the regions were
        /// visited is not checked.
        /// </summary>
        bool IsTestPass() {
            for (int i = 0; i < segmentsCompleted.Length; i++) {
                if (!segmentsCompleted[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the config file for the connected device's media name and revision, reads its
        /// DrawTestConfig element, and sets Rect and the layout sizes. Every failure closes the
        /// window with a reason through CloseWindowCommand and returns false.
        /// </summary>
        private bool ParseMedia() {
            string filePath = XMLConfigReader.Instance.GetConfigurationFile(
                TelreroUSB.Instance.MediaName.Trim(), TelreroUSB.Instance.MajorRevision, TelreroUSB.Instance.MinorRevision,
                "_config");
            if (string.IsNullOrEmpty(filePath)) {
                CloseWindowCommand.Execute("Configuration file not found");
                return false;
            }
            
            XmlReader reader = XmlReader.Create(filePath);
            XmlDocument doc = new XmlDocument();
            // Any exception while loading or reading attributes lands in the catch and closes the
            // window with "Config parse error". A missing Width, or a FillerHeight absent while
            // FillerWidth is present, are examples.
            try {
            doc.Load(reader);
            XmlElement root = doc.DocumentElement;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The config elements use the urn:mtdiagnostic_app namespace, so the XPath must carry
            // the dt prefix.
            nsmgr.AddNamespace("dt", "urn:mtdiagnostic_app");

            XmlNode test = root.SelectSingleNode("descendant::dt:DrawTestConfig", nsmgr);
            if (test == null) {
                reader.Close();
                CloseWindowCommand.Execute("No DrawTestConfig in XML");
                return false;
            }

            Rect r = new Rect();
            // Parsed with the invariant culture, so the file must use a dot as the decimal
            // separator whatever the machine's locale.
            r.Width = Double.Parse(test.Attributes["Width"].Value, System.Globalization.CultureInfo.InvariantCulture);
            r.Height = Double.Parse(test.Attributes["Height"].Value, System.Globalization.CultureInfo.InvariantCulture);

            // When PhysicalWidth is present, converted values replace Width and Height, and
            // PhysicalHeight is then required. Both conversions are given the window width and
            // ScreenWidth.
            if (test.Attributes["PhysicalWidth"] != null) {
                r.Width = Utility.MillimetersToPixels(
                    Double.Parse(test.Attributes["PhysicalWidth"].Value, System.Globalization.CultureInfo.InvariantCulture),
                    ScreenWidthPixels, ScreenWidth);
                r.Height = Utility.MillimetersToPixels(
                    Double.Parse(test.Attributes["PhysicalHeight"].Value, System.Globalization.CultureInfo.InvariantCulture),
                    ScreenWidthPixels, ScreenWidth);
            }

            // FillerWidth's presence gates both filler values. Without it, the defaults of 100
            // stay.
            if (test.Attributes["FillerWidth"] != null) {
                FillerHeight = Utility.MillimetersToPixels(Double.Parse(test.Attributes["FillerHeight"].Value, System.Globalization.CultureInfo.InvariantCulture), ScreenWidthPixels, ScreenWidth);
                FillerWidth = Utility.MillimetersToPixels(Double.Parse(test.Attributes["FillerWidth"].Value, System.Globalization.CultureInfo.InvariantCulture), ScreenWidthPixels, ScreenWidth);
            }

            // Example: a window width of 1920 with FillerWidth 100 gives TotalWidth 1720.
            TotalWidth = ScreenWidthPixels - (FillerWidth * 2);
            // The height left after two fillers and three region heights, split in two. Height
            // 1080, FillerHeight 100 and region height 200 give (1080 - 800) / 2 = 140.
            StubbyHeights = (ScreenHeightPixels - ((FillerHeight * 2) + (r.Height * 3))) / 2;

            Rect = r;
            }   // End TRY
            catch {
                reader.Close();
                CloseWindowCommand.Execute("Config parse error");
                return false;
            }
            reader.Close();

            return true;
        }

        #region Test run-through

        /// <summary>
        /// Marks the test Running before the connection check, so with no device connected it stays
        /// Running and no popup opens. The popup is opened if it is not showing; otherwise InitVars
        /// resets the run in place.
        /// </summary>
        private void ExecuteStartTestCommand(object args) {
            Status = TestStatus.Running;
            if (!TelreroUSB.Instance.IsConnected)
                return;

            if (!IsShowing) {
                uiVisualizerService.Show("TestDrawPopup", this, false, null);
            } else {
                InitVars();
            }
        }

        /// <summary>
        /// Fires when the pointer enters a region, whose number arrives as the string command
        /// parameter.
        /// </summary>
        private void ExecuteEnterVMFiredCommand(EventToCommandArgs args) {
            if (!canStart) return;

            // TryParse writes the field directly and bypasses the setter, hence the explicit
            // notify below. On failure it leaves 0, which would count as the start region, so -1
            // is set instead; a null parameter also ends at -1.
            if (!int.TryParse((string)args.CommandParameter, out currentSegment))
                currentSegment = -1;
            NotifyPropertyChanged(currentSegmentChangeArgs);
            if (CurrentSegment != -1) {
                segmentsCompleted[CurrentSegment] = true;

                // Entering region 7 while drawing checks all flags. If any are missing, nothing
                // happens here and the mouse release decides the result.
                if (CurrentSegment == 7 && lineStarted) {
                    EndPressed = true;
                    SegmentsPass = IsTestPass();
                    if (SegmentsPass) {
                        Status = TestStatus.Passed;
                        Message = "Passed";
                        Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                        CloseActivePopUpCommand.Execute(true);
                    }
                }
            }

            // Leaving the track while drawing closes the popup. The check is skipped once Status
            // is Failed.
            if (CurrentSegment == -1 && lineStarted && Status != TestStatus.Failed) {
                CloseWindowCommand.Execute("Out of bounds");
            }
        }

        /// <summary>
        /// A press on the start region begins the line, and its parameter must be 0. Any other
        /// value closes the popup with "Must begin at Start".
        /// </summary>
        private void ExecuteStartVMFiredCommand(EventToCommandArgs args) {
            if (!canStart) return;
            lineStarted = true;

            if (!int.TryParse((string)args.CommandParameter, out currentSegment))
                currentSegment = -1;

            if (CurrentSegment != 0) {
                CloseWindowCommand.Execute("Must begin at Start");
            }
            else {
                StartPressed = true;
            }

            NotifyPropertyChanged(currentSegmentChangeArgs);
        }

        /// <summary>
        /// Requires lineStarted to have been set by the start region's command; without it the
        /// popup closes. Otherwise region 0 is marked done and the press point, relative to the
        /// window, starts the stroke.
        /// </summary>
        private void ExecuteMouseDownCommand(EventToCommandArgs args) {
            if (!canStart) return;

            TestDrawPopup window = ViewAwareStatusService.View as TestDrawPopup;
            if (window.canv == null)
                return;

            if (!lineStarted) {
                CloseWindowCommand.Execute("Must begin at Start");
                return;
            }
            segmentsCompleted[0] = true;
            MouseEventArgs me = (MouseEventArgs)args.EventArgs;

            Point point = new Point();
            point.X = me.GetPosition(window).X;
            point.Y = me.GetPosition(window).Y;

            Points.Add(point);
            NotifyPropertyChanged(pointsChangeArgs);
        }

        /// <summary>
        /// The release ends the line. Unless all eight regions were visited, the popup closes with
        /// "Must draw until end"; otherwise the test passes and reports.
        /// </summary>
        private void ExecuteMouseUpCommand(EventToCommandArgs args) {
            if (!canStart) return;
            lineStarted = false;
            SegmentsPass = IsTestPass();
            if (!SegmentsPass) {
                CloseWindowCommand.Execute("Must draw until end");
                return;
            }

            Status = TestStatus.Passed;
            Message = "Passed";
            Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
            CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// Adds one stroke point for each move while a line is in progress.
        /// </summary>
        private void ExecuteMouseMoveCommand(EventToCommandArgs args) {
            if (!canStart) return;
            TestDrawPopup window = ViewAwareStatusService.View as TestDrawPopup;
            if (window.canv == null || !lineStarted)
                return;

            MouseEventArgs me = (MouseEventArgs)args.EventArgs;

            Point point = new Point();
            point.X = me.GetPosition(window).X;
            point.Y = me.GetPosition(window).Y;

            Points.Add(point);
            NotifyPropertyChanged(pointsChangeArgs);
        }

        /// <summary>
        /// Marks the test failed and stops the timer without closing the popup.
        /// </summary>
        private void ExecuteDisableTestCommand(object args) {
            Status = TestStatus.Failed;
            timer.Stop();
        }

        /// <summary>
        /// The common exit for failures. The string argument becomes the reason that the unload
        /// handler passes to Fail once the popup closes.
        /// </summary>
        private void ExecuteCloseWindowCommand(object args) {
            failMessage = (string)args;
            Points.Clear();
            CloseActivePopUpCommand.Execute(true);
        }

        #endregion

        #region Changed Event Args

        /// <summary>
        /// Built once for the type, so each property notification reuses the same args instance.
        /// </summary>
        static readonly PropertyChangedEventArgs stubbyHeightsChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.StubbyHeights);
        static readonly PropertyChangedEventArgs totalWidthChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.TotalWidth);
        static readonly PropertyChangedEventArgs fillerHeightChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.FillerHeight);
        static readonly PropertyChangedEventArgs fillerWidthChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.FillerWidth);
        static readonly PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Id);
        static readonly PropertyChangedEventArgs isShowingChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.IsShowing);
        static readonly PropertyChangedEventArgs segmentsPassChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.SegmentsPass);
        static readonly PropertyChangedEventArgs canStartChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.CanStart);
        static readonly PropertyChangedEventArgs pointsChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Points);
        static readonly PropertyChangedEventArgs currentSegmentChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.CurrentSegment);
        static readonly PropertyChangedEventArgs rectChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Rect);
        static readonly PropertyChangedEventArgs timeRemainingChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.TimeRemaining);
        static readonly PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.SensorBars);
        static readonly PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Status);
        static readonly PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.IsChecked);
        static readonly PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Name);
        static readonly PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.Message);
        static readonly PropertyChangedEventArgs startPressedChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.StartPressed);
        static readonly PropertyChangedEventArgs endPressedChangeArgs = ObservableHelper.CreateArgs<TestDrawViewModel>(x => x.EndPressed);
        #endregion


    }
}
