/*
 * Drives a timed touch-calibration popup: a one-second DispatcherTimer counts down from 60 seconds
 * while the popup is shown, and the result is reported as a TestStatus plus a Mediator message to
 * the screen that waits for it. InitialiseViewAwareService must run first, because it creates the
 * timer that InitVars, the unload handler and the commands start and stop. Starting sets Status to
 * Running and either shows the popup or restarts the countdown; the view's load event then resets
 * state and starts the timer. An accepted touch begins a short closing countdown that ends in a
 * pass, while expiry or closing the window leads to the unload handler, which offers a retry
 * through Fail.
 */
using System;
using Cinch;
using System.Threading;
using System.Windows.Threading;
using MEFedMVVM.ViewModelLocator;
using System.ComponentModel.Composition;
using System.Windows;
using System.ComponentModel;
using Telrero.USBLib;
using System.Windows.Markup;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Exported to MEF under this name; through IViewStatusAwareInjectionAware it is handed the
    /// view-status service whose load and unload events drive InitVars and Fail.
    /// </summary>
    [ExportViewModel("TouchCalibrationViewModel")]
    class TouchCalibrationViewModel : ViewModelBase, IViewStatusAwareInjectionAware
    {
        #region Data
        IMessageBoxService messageBoxService;
        IUIVisualizerService uiVisualizerService;

        /// <summary>
        /// Countdown length in seconds; InitVars resets it to 60 each time the view loads, and
        /// TimeRemaining is this minus the elapsed timeout.
        /// </summary>
        int MYTIMEOUT = 60;
        /// <summary>
        /// Extra ticks to wait after an accepted touch before CloseMeUp runs; with 2, ticks take
        /// closeDelay to 1 and then 0, and the third tick after the touch closes the popup.
        /// </summary>
        int CLOSEDELAY = 2;
        /// <summary>
        /// Elapsed time of the current countdown; each tick adds one second, and InitVars and the
        /// reset command set it back to zero.
        /// </summary>
        TimeSpan timeout = new TimeSpan(0);
        private double timeRemaining;
        DispatcherTimer timer;
        Dispatcher dispatcher;

        bool isChecked = true;
        string name = "Calibration";
        /// <summary>
        /// Reason handed to Fail when the view unloads; InitVars sets "Closed Window" and the close
        /// command overwrites it with its argument, such as "Time Expired.".
        /// </summary>
        string failMessage = "";
        string completeMessage;
        TestStatus status;
        string message;
        /// <summary>
        /// Holds the array last passed to AcceptCalibrationTouch; that method replaces the
        /// reference rather than filling these four slots.
        /// </summary>
        Point[] calTouch = new Point[4];
        Point[] ptTouchCircle = new Point[4];
        int completedCalDots;
        /// <summary>
        /// Ticks left before closing; -1 while no accepted touch is pending.
        /// </summary>
        int closeDelay = -1;
        bool canStart;
        bool isShowing;
        /// <summary>
        /// Set once a touch is accepted; while true, the tick handler counts closeDelay down and
        /// the expiry check no longer fires the close command.
        /// </summary>
        bool closing;
        bool isDummyHit = true;
        bool touchDown = false;
        ScreenOrientation screenRotation;

        public SimpleCommand<object, object> ResetTimerCommand { get; set; }
        public SimpleCommand<object, object> StartCalibrationCommand { get; set; }
        public SimpleCommand<object, object> CloseWindowCommand { get; private set; }
        public SimpleCommand<object, object> DisableCalibrationCommand { get; private set; }
        #endregion

        /// <summary>
        /// Wires the four commands and fills timeRemaining directly, without a change notification;
        /// the timer is not created here but in InitialiseViewAwareService.
        /// </summary>
        [ImportingConstructor]
        public TouchCalibrationViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService, double margin, bool wizard = false)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;
            // The wizard's calibration page waits for its own message; the main window for the
            // plain one.
            this.completeMessage = wizard ? "WizardTouchCalibrationCompleteMessage" : "TouchCalibrationCompleteMessage";

            this.screenRotation = ScreenOrientation.Landscape;

            this.Name = "Touch Calibration";

            ResetTimerCommand = new SimpleCommand<object, object>(ExecuteResetTimerCommand);
            StartCalibrationCommand = new SimpleCommand<object, object>(ExecuteStartCalibrationCommand);
            CloseWindowCommand = new SimpleCommand<object, object>(ExecuteCloseWindowCommand);
            DisableCalibrationCommand = new SimpleCommand<object, object>(ExecuteDisableCalibrationCommand);

            timeRemaining = MYTIMEOUT;
            // CheckStatus compares the calling thread against this dispatcher's thread, so the
            // thread that constructs the view model is the one treated as its UI thread.
            this.dispatcher = Dispatcher.CurrentDispatcher;

            closing = false;
        }

        #region View Aware 
        IViewAwareStatus ViewAwareStatusService { get; set; }

        private static System.ComponentModel.PropertyChangedEventArgs isShowingChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.IsShowing);
        public bool IsShowing
        {
            get { return isShowing; }
            set
            {
                isShowing = value;
                NotifyPropertyChanged(isShowingChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs dispatcherChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.Dispatcher);
        public Dispatcher Dispatcher 
        {
            get
            {
                return dispatcher;
            }
            set
            {
                dispatcher = value;
                NotifyPropertyChanged(dispatcherChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs canStartChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.CanStart);
        public bool CanStart
        {
            get { return canStart; }
            set { canStart = value; NotifyPropertyChanged(canStartChangeArgs); }
        }

        private static System.ComponentModel.PropertyChangedEventArgs timeRemainingChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.TimeRemaining);
        public double TimeRemaining
        {
            get { return timeRemaining; }
            set
            {
                timeRemaining = value;
                NotifyPropertyChanged(timeRemainingChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.Status);
        public TestStatus Status
        {
            get { return status; }
            set 
            {
                status = value;
                NotifyPropertyChanged(statusChangeArgs); 
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.IsChecked);
        public bool IsChecked
        {
            get { return isChecked; }
            set { isChecked = value; NotifyPropertyChanged(isCheckedChangeArgs); }
        }

        private static System.ComponentModel.PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.Name);
        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged(nameChangeArgs); }
        }

        private static System.ComponentModel.PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TouchCalibrationViewModel>(x => x.Message);
        public string Message
        {
            get { return message; }
            set { message = value; NotifyPropertyChanged(messageChangeArgs); }
        }

        public Point[] CalTouch
        {
            get { return this.calTouch; }
        }

        public ScreenOrientation ScreenRotation
        {
            get { return this.screenRotation; }
            set { this.screenRotation = value; }
        }
        public Boolean IsNotLandscapeOrientation
        {
            get { return this.screenRotation != ScreenOrientation.Landscape; }
            set {  }
        }

        #endregion

        #region Implementation
        /// <summary>
        /// Acts only while Status is Running, so an unload after a pass, a disable or an earlier
        /// failure shows no dialog. On Yes it re-runs the start command, which shows the popup
        /// again because the unload handler has already cleared IsShowing.
        /// </summary>
        void Fail(string msg)
        {
            if (Status == TestStatus.Running)
            {
                Status = TestStatus.Failed;
                Message = msg;

                if (messageBoxService.ShowYesNo("Calibration failed due to: " + msg + " .Try Again?", CustomDialogIcons.Question) == CustomDialogResults.Yes)
                {
                    StartCalibrationCommand.Execute(null);
                }
                else
                {
                    // In landscape orientation no completion message is sent on the decline path.
                    if (this.IsNotLandscapeOrientation)
                    {
                        Mediator.Instance.NotifyColleagues<TouchCalibrationViewModel>(completeMessage, this);
                    }

                    CloseActivePopUpCommand.Execute(true);
                }
            }
        }
        /// <summary>
        /// Prepares a fresh 60-second countdown when the view loads, or when a start is requested
        /// while the popup is already up; CanStart stays false until the first tick.
        /// </summary>
        void InitVars()
        {
            IsShowing = true;
            closing = false;
            failMessage = "Closed Window";
            CanStart = false;
            MYTIMEOUT = 60;

            timeout = new TimeSpan(0);
            TimeRemaining = MYTIMEOUT;

            // Uses the timer created in InitialiseViewAwareService; before that call the field is
            // null.
            timer.Start();
        }
        /// <summary>
        /// Stopping the timer and detaching its handler first means no tick runs while Fail's
        /// dialog is open.
        /// </summary>
        void ViewAwareStatusService_ViewUnloaded()
        {
            IsShowing = false;
            timer.Stop();
            timer.Tick -= OnTimerTick;

            Fail(failMessage);
        }
        void ViewAwareStatusService_ViewLoaded()
        {
            InitVars();
        }
        /// <summary>
        /// Marks the test Passed before the popup closes, so the unload that follows finds Status
        /// not Running and Fail does nothing.
        /// </summary>
        void CloseMeUp()
        {
            Status = TestStatus.Passed;
            Mediator.Instance.NotifyColleagues<TouchCalibrationViewModel>(completeMessage, this);
            CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// Called off the dispatcher thread, as by the one-shot timer in AcceptCalibrationTouch, it
        /// queues itself onto the dispatcher with true as its state and returns; on the dispatcher
        /// thread it takes no further action.
        /// </summary>
        public void CheckStatus(Object stateInfo)
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<Object>(CheckStatus), true);
                return;
            }
        }
        /// <summary>
        /// Runs once per second on the dispatcher thread. After the first tick timeout is 1 s,
        /// TimeRemaining is 59 and CanStart becomes true; after the sixtieth TimeRemaining is 0
        /// and, unless a touch is already closing, the close command runs with "Time Expired.".
        /// </summary>
        void OnTimerTick(object o, EventArgs e)
        {
            timeout = timeout.Add(TimeSpan.FromSeconds(1.0));

            TimeRemaining = MYTIMEOUT - timeout.TotalSeconds;

            if (TimeRemaining <= 0 && !closing)
            {
                CloseWindowCommand.Execute("Time Expired.");
            }

            // Once a touch is accepted, every tick either spends one unit of closeDelay or, when
            // none is left, declares the pass.
            if (closing)
            {
                if (closeDelay > 0)
                {
                    closeDelay--;
                }
                else
                {
                    CloseMeUp();
                }
            }

            // timeout.Seconds is the seconds component, which is 0 at every whole minute.
            if (timeout.Seconds > 0) CanStart = true;
        }
        /// <summary>
        /// Points are stored whatever the status, but only a Running test starts the closing
        /// countdown; the pass is declared later by the tick handler, not here.
        /// </summary>
        public void AcceptCalibrationTouch(Point[] points)
        {
            calTouch = points;

            if (Status == TestStatus.Running)
            {
                closing = true;
                closeDelay = CLOSEDELAY;

                TimerCallback timerCallback = new TimerCallback(CheckStatus);

                // One-shot System.Threading.Timer: it calls CheckStatus once after 1000 ms on a
                // thread-pool thread, and Timeout.Infinite as the period disables repeats.
                Timer stateTimer = new Timer(timerCallback, null, 1000, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Hooks the view's load and unload events and creates the one-second timer; this must
        /// happen before any path that starts or stops the timer.
        /// </summary>
        public void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService)
        {
            ViewAwareStatusService = viewAwareStatusService;
            ViewAwareStatusService.ViewLoaded += ViewAwareStatusService_ViewLoaded;
            ViewAwareStatusService.ViewUnloaded += ViewAwareStatusService_ViewUnloaded;

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += new EventHandler(OnTimerTick);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets Failed and halts the countdown; since Status is no longer Running, a later unload
        /// skips the retry dialog and an accepted touch no longer starts closing.
        /// </summary>
        private void ExecuteDisableCalibrationCommand(object args)
        {
            Status = TestStatus.Failed;
            timer.Stop();
        }
        /// <summary>
        /// Restarts the countdown from the full MYTIMEOUT without touching Status, closing or
        /// CanStart.
        /// </summary>
        private void ExecuteResetTimerCommand(object args)
        {
            timeout = new TimeSpan(0);
            TimeRemaining = MYTIMEOUT;

            timer.Start();
        }
        /// <summary>
        /// Status becomes Running even when the device is not connected; in that case the method
        /// returns before showing anything or starting the timer.
        /// </summary>
        private void ExecuteStartCalibrationCommand(object args)
        {
            Status = TestStatus.Running;
            touchDown = false;
            closeDelay = -1;

            if (!TelreroUSB.Instance.IsConnected) return;

            // If the popup is not up, showing it raises ViewLoaded, which calls InitVars; if it is
            // already up, InitVars is called directly to restart the countdown.
            if (!IsShowing)
            {
                uiVisualizerService.Show("TouchCalibrationPopup", this, false, null);
            }
            else InitVars();
        }
        /// <summary>
        /// Leaves Status unchanged, so when the view then unloads, Fail still sees Running and uses
        /// this argument as the reason.
        /// </summary>
        private void ExecuteCloseWindowCommand(object args)
        {
            this.failMessage = (String)args;
            touchDown = false;
            closeDelay = -1;
            IsShowing = false;

            if (this.IsNotLandscapeOrientation)
            {
                Mediator.Instance.NotifyColleagues<TouchCalibrationViewModel>(completeMessage, this);
            }

            CloseActivePopUpCommand.Execute(true);
        }

        #endregion
    }
}
