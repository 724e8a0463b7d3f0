/*
 * Runs an LED visibility check across the sensor bars in SensorBars and reports the outcome to
 * other view models through the Mediator. Starting the test resets the failure state, shapes the
 * failure structures from the bar and camera counts, starts a one-second countdown timer and, if
 * setup is not yet complete, requests setup asynchronously and opens a popup. A
 * SetupCompleteMessage, or a tick that sees SetupComplete, closes the popup and stops the timer; a
 * timeout marks the test failed. Once setup is complete, every LED is walked, Bad ones are
 * recorded, the camera matrix is trimmed to failing rows and TestResults weighs the count against
 * the AllowedWarnings setting. The timer only has a tick handler while the view is loaded, so
 * InitialiseViewAwareService must be called for the countdown to run.
 */
using Telrero.USBLib;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using MTDiagnosticTool.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace MTDiagnosticTool
{
    [ExportViewModel("TestVisibilityViewModel")]
    public class TestVisibilityViewModel : ViewModelBase, ITest, IViewStatusAwareInjectionAware
    {
        #region fields
        readonly IUIVisualizerService uiVisualizerService;                
        private bool isChecked = true;        
        private string name = "Test";
        private int id = 3;                
        private TestStatus status;        
        private string message;         
        private Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();
        private bool setupComplete = false;
        private bool haveFailedLeds = false;
        private int failedLedsNumber = 0;
        /// <summary>
        /// Countdown length in timer ticks; with the one-second interval this is 120 seconds.
        /// </summary>
        private const int MYTIMEOUT = 120;
        /// <summary>
        /// Elapsed time since the test started, advanced by one second on every tick and reset at
        /// each start.
        /// </summary>
        TimeSpan timeout = new TimeSpan(0);
        private int timeRemaining = MYTIMEOUT;
        private DispatcherTimer timer;        
        /// <summary>
        /// Camera count of the first bar, used by OnFailedLed to turn a camera id into a position
        /// within its bar; it assumes every bar has the same number of cameras.
        /// </summary>
        private int camsPerSensorBar = 0;
        private readonly MainWindowViewModel mainWindowViewModel;
        private static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.Id);
        private static PropertyChangedEventArgs timeRemainingChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.TimeRemaining);
        private static PropertyChangedEventArgs setupCompleteChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.SetupComplete);
        private static PropertyChangedEventArgs haveFailedLedsChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.HaveFailedLeds);

        /// <summary>
        /// Indexed [bar position][camera position within the bar], each holding copies of the Bad
        /// LEDs found there; rebuilt from SensorBars on every start.
        /// </summary>
        List<List<List<Led>>> allFailedLedsMatrix = new List<List<List<Led>>>();

        private static PropertyChangedEventArgs failuresChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.Failures);
        private ObservableDictionary<int, FailedSensorbars> failures = new ObservableDictionary<int, FailedSensorbars>();

        private static PropertyChangedEventArgs failedLedsMatrixChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.FailedLedsMatrix);
        /// <summary>
        /// One row per LED index with one cell per camera across all bars; after a run only rows
        /// with at least one failed cell remain.
        /// </summary>
        private List<FailedLedInCamerasView> failedLedsMatrix;

        private static PropertyChangedEventArgs supportDetailsChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.SupportDetails);

        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.SensorBars);
        private static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.Status);
        private static PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.IsChecked);        
        private static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.Name);        
        private static PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.Message);

        private static PropertyChangedEventArgs headerListChangeArgs = ObservableHelper.CreateArgs<TestVisibilityViewModel>(x => x.CamerasHeaderList);
        private List<string> camerasHeaderList = new List<string>();
        #endregion //fields

        #region ctors        
        [ImportingConstructor]
        public TestVisibilityViewModel( IUIVisualizerService uiVisualizerService,
                                        MainWindowViewModel mwvm, int id, TestState ts)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.mainWindowViewModel = mwvm;
            Id = id;
            Failures = new ObservableDictionary<int, FailedSensorbars>();
            FailedLedsMatrix = new List<FailedLedInCamerasView>();
            this.StartTestCommand = new SimpleCommand<object, object>(ExecuteStartTestCommand);            
            Name = "Led Visibility Test";
            // A test created in the Inactive state starts unchecked; going through the IsChecked
            // setter also clears any failure state.
            State = ts;
            if (ts == TestState.Inactive)
            {
                IsChecked = false;
            }
            
            // The handler lets the setup step report back while the popup is open; a true result
            // closes it and stops the timer.
            Mediator.Instance.RegisterHandler<bool>("SetupCompleteMessage", SetupCompleteMessageSink);
            SetupComplete = false;
            timeout = new TimeSpan(0);
            TimeRemaining = MYTIMEOUT;
            // No Tick handler is attached here; ViewAwareStatusService_ViewLoaded adds it, so
            // ticks do nothing before the view loads.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1.0);
        }
        #endregion //ctors


        #region commands
        public SimpleCommand<object, object> StartTestCommand { get; set; }
        #endregion commands

        #region properties
        IViewAwareStatus ViewAwareStatusService { get; set; }
        public TestState State { get; set; }
        public double ScreenWidth { get; set; }
        public double ScreenHeight { get; set; }
        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }
        public int TimeRemaining
        {
            get { return timeRemaining; }
            set
            {
                timeRemaining = value;
                NotifyPropertyChanged(timeRemainingChangeArgs);
            }
        }
        public bool SetupComplete
        {
            get { return setupComplete; }
            set
            {
                setupComplete = value;
                NotifyPropertyChanged(setupCompleteChangeArgs);
            }
        }
        public bool HaveFailedLeds
        {
            get { return haveFailedLeds; }
            set
            {
                haveFailedLeds = value;
                NotifyPropertyChanged(haveFailedLedsChangeArgs);
            }
        }
        public List<List<List<Led>>> AllFailedLedsMatrix
        {
            get { return allFailedLedsMatrix; }
        }
        public ObservableDictionary<int, FailedSensorbars> Failures
        {
            get { return failures; }
            set
            {
                failures = value;
                NotifyPropertyChanged(failuresChangeArgs);
            }
        }
        public List<FailedLedInCamerasView> FailedLedsMatrix
        {
            get { return failedLedsMatrix; }
            set
            {
                failedLedsMatrix = value;
                NotifyPropertyChanged(failedLedsMatrixChangeArgs);
            }
        }
        public bool SupportDetails
        {
            // Always reports true and ignores assignments.
            get { return true; }
            set { }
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
                // Any assignment, even of the same value, discards the previous run's failures and
                // raises change notification for HaveFailedLeds and Failures.
                failedLedsNumber = 0;
                HaveFailedLeds = false;
                allFailedLedsMatrix.Clear();
                Failures = new ObservableDictionary<int, FailedSensorbars>();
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
        public List<string> CamerasHeaderList
        {
            get { return camerasHeaderList; }
            set
            {
                camerasHeaderList = value;
                NotifyPropertyChanged(headerListChangeArgs);
            }
        }
        #endregion //properties

        #region IViewAwareStatus Members

        public void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService)
        {
            this.ViewAwareStatusService = viewAwareStatusService;
            this.ViewAwareStatusService.ViewLoaded += ViewAwareStatusService_ViewLoaded;
            this.ViewAwareStatusService.ViewUnloaded += ViewAwareStatusService_ViewUnloaded;           
        }
        #endregion
        
        #region private methods

        private void Fail()
        {            
            // The Running check makes repeated calls harmless, so a later timeout tick cannot send
            // a second TestCompleteMessage once the status is Failed or Passed.
            if (Status == TestStatus.Running)
            {
                Status = TestStatus.Failed;
                Message = "Not completed";
                Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
            }            
        }

        /// <summary>
        /// Detaching the handler here pairs with the attach in ViewLoaded, so a view that is loaded
        /// and unloaded repeatedly keeps a single tick handler.
        /// </summary>
        private void ViewAwareStatusService_ViewUnloaded()
        {           
            timer.Stop();
            timer.Tick -= OnTimerTick;            
        }
        private void ViewAwareStatusService_ViewLoaded()
        {
            SetupComplete = false;
            timer.Tick += OnTimerTick;            
        }
        private void OnTimerTick(object o, EventArgs e)
        {
            // The remaining time is computed before timeout is advanced, so the first tick shows
            // 120, the nth shows 121 - n, and the value first reaches 0 on the 121st tick, which
            // calls Fail and closes the popup.
            TimeRemaining = MYTIMEOUT - (int)timeout.TotalSeconds;
            if (TimeRemaining <= 0)
            {
                Fail();
                this.CloseActivePopUpCommand.Execute(true);
            }
            // Covers a setup that completed without the Mediator message closing the popup;
            // stopping the timer here ends the countdown.
            if (SetupComplete == true)
            {
                this.CloseActivePopUpCommand.Execute(true);
                if (timer != null)
                {
                    timer.Stop();
                }
            }
            // Advanced on every tick, including the one that hits the timeout.
            timeout = timeout.Add(TimeSpan.FromSeconds(1.0));
        }
        /// <summary>
        /// The setup request is started and not awaited by the caller, so the popup opens while
        /// setup is still running; its result arrives through SetupCompleteMessageSink.
        /// </summary>
        private async void RequestSetup()
        {
            if (mainWindowViewModel != null)
            {
                await mainWindowViewModel.RequestSetupAsync();
            }
        }

        [MediatorMessageSink("SetupCompleteMessage")]
        private void SetupCompleteMessageSink(bool result)
        {
            // A false result is stored but leaves the popup open and the timer running, so the
            // countdown still governs the outcome.
            SetupComplete = result;
            if (SetupComplete == true)
            {
                this.CloseActivePopUpCommand.Execute(true);
                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }

        /// <summary>
        /// Resets all per-run state before anything is evaluated, so leftovers from a previous run
        /// never mix into this one.
        /// </summary>
        async private void ExecuteStartTestCommand(object args)
        {
            List<int> camerasFailed = new List<int>();
            bool pass = true;
            HaveFailedLeds = false;
            allFailedLedsMatrix.Clear();            
            camsPerSensorBar = 0;
            TimeRemaining = MYTIMEOUT;
            timeout = new TimeSpan(0);
            Failures = new ObservableDictionary<int, FailedSensorbars>();
            InitFailedLedsMatrix();

            // Builds one empty LED list per camera per bar in SensorBars enumeration order;
            // OnFailedLed later indexes this by bar id, which relies on bar ids matching these
            // positions.
            foreach (var kvp in SensorBars)
            {
                List<List<Led>> cameraLists = new List<List<Led>>();
                foreach (var cam in kvp.Value.Cameras)
                {
                    cameraLists.Add(new List<Led>());
                }
                allFailedLedsMatrix.Add(cameraLists);
            }
            if (allFailedLedsMatrix.Count > 0)
            {
                camsPerSensorBar = allFailedLedsMatrix[0].Count;
            }
            
            Status = TestStatus.Running;
            // Stop before Start restarts the interval from the moment the test begins.
            if (timer != null)
            {
                timer.Stop();
                timer.Start();
            }
            
            // The popup is shown only when setup has not already completed; once ShowDialog
            // returns, the next check decides whether the run can go on.
            if (SetupComplete == false)
            {
                RequestSetup();
                uiVisualizerService.ShowDialog("TestVisibilityPopup", this);
            }            
            // If setup still has not completed after the popup closes, for example after the
            // timeout, the run ends as Failed without evaluating any LED.
            if (SetupComplete == false)
            {
                Fail();
                return;
            }
            foreach (KeyValuePair<int, SensorBarViewModel> kvp in SensorBars)
            {
                foreach (var cam in kvp.Value.Cameras)
                {
                    foreach (KeyValuePair<int, Led> kvp2 in cam.Leds)
                    {
                        // An LED counts as failed only when its status is Bad. Every LED,
                        // failed or not, still goes to UpdateFailedLedsMatrix.
                        if (kvp2.Value.Status == LEDVisibilityStatus.Bad)
                        {
                            pass = false;
                            camerasFailed.Add(kvp2.Value.Id);
                            // A Bad LED missing either bound is reported with both bounds set to 0
                            // rather than its real limits.
                            if (!kvp2.Value.Min.HasValue || !kvp2.Value.Max.HasValue)
                            {
                                OnFailedLed(kvp.Value.Id, cam.Id, kvp2.Value.Id, kvp2.Value.Value, 0, 0, kvp2.Value.Visibility, kvp2.Value.StatusDescription);
                            }
                            else
                            {
                                OnFailedLed(kvp.Value.Id, cam.Id, kvp2.Value.Id, kvp2.Value.Value, kvp2.Value.Min.Value, kvp2.Value.Max.Value, kvp2.Value.Visibility, kvp2.Value.StatusDescription);
                            }                                             
                        }
                        UpdateFailedLedsMatrix(kvp.Value.Id, cam.Id, kvp2.Value);
                    }                    
                }  
            }
            // Must run after every LED has been passed to UpdateFailedLedsMatrix, because it keeps
            // only rows that contain a failed cell and sets failedLedsNumber, which TestResults
            // reads.
            FinalizeFailedLedsMatrix();            
            TestResults(pass);
        }

        /// <summary>
        /// Records one Bad LED in two places: the positional list allFailedLedsMatrix and the
        /// nested Failures dictionary keyed bar id, then camera id, then LED id.
        /// </summary>
        private void OnFailedLed(int barId, int camId, int ledId, int val, int min, int max, bool visibility, string msg = "")
        {
            // Stores a new Led built from the reading with Neutral status instead of the sensor's
            // own object.
            Led failedLed = new Led(ledId, val, visibility, LEDVisibilityStatus.Neutral);
            failedLed.Min = min;
            failedLed.Max = max;
            // Assumes camera ids are numbered consecutively across bars; with 4 cameras per bar,
            // camera 9 on bar 2 gives 9 - 2 * 4 = 1.
            int cameraIndex = camId - barId * camsPerSensorBar;
            allFailedLedsMatrix[barId][cameraIndex].Add(failedLed);

            HaveFailedLeds = true;

            // Creates whichever nesting levels are missing; a repeated LED id under the same bar
            // and camera replaces the stored LED and message instead of adding a duplicate.
            if (Failures.ContainsKey(barId))
            {
                if (Failures[barId].FailedCameras.ContainsKey(camId))
                {
                    if (Failures[barId].FailedCameras[camId].FailedLEDS.ContainsKey(ledId))
                    {
                        Failures[barId].FailedCameras[camId].FailedLEDS[ledId].Led = failedLed;
                        Failures[barId].FailedCameras[camId].FailedLEDS[ledId].Message = msg;
                    }
                    else
                    {
                        Failures[barId].FailedCameras[camId].FailedLEDS.Add(ledId, new FailedLEDS { Led = failedLed, Message = msg });
                    }
                }
                else
                {
                    Failures[barId].FailedCameras.Add(camId, new FailedCameras { Camera = new Camera(camId,0), FailedLEDS = new ObservableDictionary<int, FailedLEDS>() { { ledId, new FailedLEDS { Led = failedLed, Message = msg } } } });
                }
            }
            else
            {
                Failures.Add(barId, new FailedSensorbars { SensorBar = new SensorBar(barId), FailedCameras = new ObservableDictionary<int, FailedCameras>() { { camId, new FailedCameras { Camera = new Camera(camId, 0), FailedLEDS = new ObservableDictionary<int, FailedLEDS>() { { ledId, new FailedLEDS { Led = failedLed, Message = msg } } } } } } });
            }
        }
        /// <summary>
        /// Sizes the matrix from the first bar's first camera: with 3 bars of 4 cameras and 8 LEDs
        /// each it makes 8 rows of 12 cells and headers " 0" to " 11". Each early return leaves the
        /// matrix and headers empty, so later updates are skipped.
        /// </summary>
        private void InitFailedLedsMatrix()
        {
            int maxLeds = 0;
            int camerasPerBar = 0;
            int maxCams = 0;
            failedLedsNumber = 0;
            FailedLedsMatrix.Clear();
            CamerasHeaderList.Clear();
            var firstSensor = SensorBars.FirstOrDefault();
            if (firstSensor.Value == null)
            {
                return;
            }
            var firstCamera = firstSensor.Value.Cameras.FirstOrDefault();
            if (firstCamera == null)
            {
                return;
            }
            if (firstCamera.Leds.Count <= 0)
            {
                return;
            }
            maxLeds = firstCamera.Leds.Count;
            camerasPerBar = firstSensor.Value.Cameras.Count;
            maxCams = SensorBars.Count * camerasPerBar;
            for (int i = 0; i < maxLeds; i++)
            {
                FailedLedInCamerasView f = new FailedLedInCamerasView(i, maxCams);
                FailedLedsMatrix.Add(f);
            }
            for (int i = 0; i < maxCams; i++)
            {
                CamerasHeaderList.Add(string.Format(" {0}",i));
            }
        }

        /// <summary>
        /// LED id selects the row and camera id the column, so camera ids act as positions across
        /// all bars; ids outside the matrix are ignored silently.
        /// </summary>
        private void UpdateFailedLedsMatrix(int barId, int camId, Led led)
        {
            if (led.Id >= FailedLedsMatrix.Count) return;
            FailedLedInCamerasView f = FailedLedsMatrix[led.Id];
            if (camId >= f.Leds.Count) return;
            f.Leds[camId].Update(led);
            
        }
        /// <summary>
        /// Replaces FailedLedsMatrix with a new list so the setter notifies the view, and counts
        /// kept rows: LED 5 failing on three cameras adds one to failedLedsNumber, not three.
        /// </summary>
        private void FinalizeFailedLedsMatrix()
        {
            // Overrides the true set by OnFailedLed, so from here HaveFailedLeds reflects only
            // whether any matrix row was kept.
            HaveFailedLeds = false;
            bool useLed;
            var allRows = FailedLedsMatrix;
            FailedLedsMatrix = new List<FailedLedInCamerasView>();
            for (int i=0; i<allRows.Count; i++)
            {
                var f = allRows[i];
                useLed = false;

                for (int j = 0; j < f.Leds.Count; j++)
                {
                    if (f.Leds[j].Failed)
                    {
                        useLed = true;
                        break;
                    }
                }
                if (useLed)
                {
                    FailedLedsMatrix.Add(f);
                    failedLedsNumber++;
                }
                
            }
            if (failedLedsNumber > 0)
            {
                HaveFailedLeds = true;
            }
        }
        
        /// <summary>
        /// Reports a pass when no LED was Bad; otherwise compares the number of failing LED rows
        /// with the AllowedWarnings setting.
        /// </summary>
        private void TestResults(bool testResult)
        {

            if (testResult)
            {
                Message = "Ok";
                Status = TestStatus.Passed;
            }
            else
            {
                int allowedWarnings = 0;
                // A missing or non-numeric setting leaves allowedWarnings at 0, so any failing row
                // then fails the test.
                int.TryParse(ConfigurationManager.AppSettings.Get("AllowedWarnings"), out allowedWarnings);
                // With AllowedWarnings 2 and 3 failing rows the message becomes "Warning: 3 Leds"
                // and the status Failed; with 2 or fewer the run passes with "Ok" although LEDs
                // were Bad.
                if (failedLedsNumber > allowedWarnings)
                {
                    StringBuilder sb = new StringBuilder("Warning: ");
                    sb.Append(string.Format("{0} {1}", failedLedsNumber, "Leds"));
                    Message = sb.ToString();
                    Status = TestStatus.Failed;
                }
                else
                {
                    Message = "Ok";
                    Status = TestStatus.Passed;
                }
            }
            // Sent for both a pass and a fail so listeners learn this test has finished.
            Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
        }

        #endregion private methods


    }
}
