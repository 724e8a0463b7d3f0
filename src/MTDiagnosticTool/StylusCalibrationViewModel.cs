/*
 * Drives a stylus or eraser calibration popup. A start command picks the mode and shows the popup
 * through the visualizer service. A one-second dispatcher timer then counts down a 60-second
 * window, which any stylus-down or reset restarts. Touch events from the caller pass through
 * StylusDown, StylusMove and StylusUp into a shared StylusCalibration object, and the bound size
 * and progress properties read straight from it. Once the calibration reports Done, a short
 * countdown on the same timer closes the popup as passed and broadcasts a completion message
 * through the Cinch mediator. Closing the window any other way while Status is still Running
 * reports a failure on unload and offers to start again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using MEFedMVVM.ViewModelLocator;
using Cinch;
using Telrero.USBLib;
using System.Threading;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Shapes;
using System.Reflection;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;

namespace MTDiagnosticTool
{
	/// <summary>
	/// Exported by name for MEFedMVVM lookup. InitialiseViewAwareService must run before the view
	/// loads, because InitVars starts the timer it creates and ViewUnloaded stops it.
	/// </summary>
	[ExportViewModel("StylusCalibrationViewModel")]
    internal class StylusCalibrationViewModel : ViewModelBase, IViewStatusAwareInjectionAware
    {
        // Services
        private IMessageBoxService messageBoxService;
        private IUIVisualizerService uiVisualizerService;
        private IViewAwareStatus ViewAwareStatusService { get; set; }

		public double ScreenWidth {get;set;}
		public double ScreenHeight {get;set;}

		// Private fields
		private int MYTIMEOUT = 60;  // seconds
		/// <summary>
		/// Number of extra timer ticks to wait after calibration finishes before closing, so the
		/// drawn sample stays on screen for a moment.
		/// </summary>
		private int CLOSEDELAY = 3;  // seconds
        /// <summary>
        /// Holds the time elapsed since the countdown last restarted, not the time left. The tick
        /// handler adds one second to it, and StylusDown and reset set it back to zero.
        /// </summary>
        private TimeSpan timeout = new TimeSpan();
        double timeRemaining;
        private DispatcherTimer timer;
        private Dispatcher dispatcher;
        TestStatus status;
        string name = "Calibration";
        string sizename = "";
        string message;
		bool canStart;
        bool isShowing;
        /// <summary>
        /// Set once calibration is Done. From then on, stylus input is ignored, the timeout close
        /// is suppressed, and each tick counts closeDelay down.
        /// </summary>
        bool closing;
        private Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();
		private string failMessage = "";
        List<Stencil> stencilList;
        Stencil currentStencil;
        BitmapSource selectedStencilSource;
		StylusCalibrationPopup view;
        StylusMode mode;
        /// <summary>
        /// Stays -1 until a finished calibration loads it with CLOSEDELAY.
        /// </summary>
        int closeDelay = -1;
        /// <summary>
        /// Holds all sampling state. The stylus size, area and progress properties below read and
        /// write its fields directly.
        /// </summary>
        StylusCalibration calibration;

        SettingsModel settings = new SettingsModel();

        #region Constructor

        [ImportingConstructor]
        public StylusCalibrationViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService, double margin)
        {
            /* ViewModels should follow IoC (only should be new'ed up by a IoC container in Main View) 
               so just get a reference to already instantiated objects. (Loosely coupled approach)*/
            
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;

            this.StartCalibrationCommand = new SimpleCommand<object, object>(ExecuteStartCalibrationCommand);
            this.CloseWindowCommand = new SimpleCommand<object, object>(ExecuteCloseWindowCommand);
            this.AbortCommand = new SimpleCommand<object, object>(ExecuteAbortCalibrationCommand);
            this.ResetCommand = new SimpleCommand<object, object>(ExecuteResetCalibrationCommand);
            this.DoneCommand = new SimpleCommand<object, object>(CanExecuteDoneCalibrationCommand, ExecuteDoneCalibrationCommand);

            timeRemaining = MYTIMEOUT;

            // Must exist before ResetStylus, which calls its Reset and raises notifications for
            // its values.
            calibration = new StylusCalibration();

            ResetStylus();
			// Captures the dispatcher of the constructing thread; CheckStatus marshals calls back
			// onto it.
			dispatcher = Dispatcher.CurrentDispatcher;
			closing = false;
        }

        #endregion

        #region Commands

        public SimpleCommand<object, object> StartCalibrationCommand { get; set; }

        public SimpleCommand<object, object> CloseWindowCommand { get; private set; }

        public SimpleCommand<object, object> ResetCommand { get; private set; }

        public SimpleCommand<object, object> DoneCommand { get; private set; }

        public SimpleCommand<object, object> AbortCommand { get; private set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Kept in step with calibration.Mode, so the sampler and the erase flag passed to
        /// DrawStylusSample agree.
        /// </summary>
        public StylusMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
                calibration.Mode = value;
            }
        }

		public bool IsShowing
		{ 
			get { return this.isShowing;}
			set 
			{ 
				this.isShowing = value; 
				NotifyPropertyChanged(isShowingChangeArgs);
			}
		}

		public Dispatcher Dispatcher
		{ 
			get { return this.dispatcher;}
			set 
			{ 
				this.dispatcher = value; 
				NotifyPropertyChanged(dispatcherChangeArgs);
			}
		}
		public bool CanStart
		{ 
			get { return this.canStart;}
			set 
			{ 
				this.canStart = value; 
				NotifyPropertyChanged(canStartChangeArgs);
			}
		}

		public double TimeRemaining
		{ 
			get { return this.timeRemaining;}
			set 
			{ 
				this.timeRemaining = value; 
				NotifyPropertyChanged(timeRemainingChangeArgs);
			}
		}

		public TestStatus Status
		{ 
			get { return this.status;}
			set 
			{ 
				this.status = value; 
				NotifyPropertyChanged(statusChangeArgs);
			}
		}

		public string Name
		{ 
			get { return this.name;}
			set 
			{ 
				this.name = value; 
				NotifyPropertyChanged(nameChangeArgs);
			}
		}

		public string SizeName
		{ 
			get { return this.sizename;}
			set 
			{ 
				this.sizename = value; 
				NotifyPropertyChanged(sizenameChangeArgs);
			}
		}

		public string Message
		{ 
			get { return this.message;}
			set 
			{ 
				this.message = value; 
				NotifyPropertyChanged(messageChangeArgs);
			}
		}
        
        public List<Stencil> StencilList
        {
            get { return this.stencilList; }
            set
            {
                this.stencilList = value;
                NotifyPropertyChanged(stencilListChangeArgs);
            }
        }

        /// <summary>
        /// Setting a stencil immediately loads its image into SelectedStencilSource. The value must
        /// not be null, because LoadStencil reads its path.
        /// </summary>
        public Stencil CurrentStencil
        {
            get { return this.currentStencil; }
            set
            {
                this.currentStencil = value;
                LoadStencil(currentStencil);
                NotifyPropertyChanged(currentStencilChangeArgs);
            }
        }

        public BitmapSource SelectedStencilSource
        {
            get { return selectedStencilSource; }
            set
            {
                this.selectedStencilSource = value;

                NotifyPropertyChanged(selectedStencilSourceChangeArgs);
            }
        }

        /// <summary>
        /// Builds the image URI by joining FilePath and FileName as they stand, with no separator
        /// added between them.
        /// </summary>
        private void LoadStencil(Stencil stencil)
        {
            BitmapFrame bi = BitmapFrame.Create(new Uri(stencil.FilePath+stencil.FileName));
            // Freezing makes the decoded frame immutable, so WPF can share it across threads and
            // skip change tracking.
            bi.Freeze();
            SelectedStencilSource = bi;
        }

		/// <summary>
		/// Passes straight through to the calibration's field. UpdateProperties re-raises this
		/// notification and the other size and progress ones after sampling changes them
		/// underneath.
		/// </summary>
		public double StylusSizeMM
		{ 
			get { return calibration.stylusSizeMM;}
			set 
			{ 
				calibration.stylusSizeMM = value; 
				NotifyPropertyChanged(stylusSizeMMChangeArgs);
			}
		}

		public double StylusSizePX
		{ 
			get { return calibration.stylusSizePX;}
			set 
			{ 
				calibration.stylusSizePX = value; 
				NotifyPropertyChanged(stylusSizePXChangeArgs);
			}
		}

		public double StylusSizeMin
		{ 
			get { return calibration.stylusSizeMin;}
			set 
			{ 
				calibration.stylusSizeMin = value; 
				NotifyPropertyChanged(stylusSizeMinChangeArgs);
			}
		}


		public double StylusSizeMax
		{ 
			get { return calibration.stylusSizeMax;}
			set 
			{ 
				calibration.stylusSizeMax = value; 
				NotifyPropertyChanged(stylusSizeMaxChangeArgs);
			}
		}

		public double StylusAreaMin
		{ 
			get { return calibration.stylusAreaMin;}
			set 
			{ 
				calibration.stylusAreaMin = value; 
				NotifyPropertyChanged(stylusAreaMinChangeArgs);
			}
		}

		public double StylusAreaMax
		{ 
			get { return calibration.stylusAreaMax;}
			set 
			{ 
				calibration.stylusAreaMax = value; 
				NotifyPropertyChanged(stylusAreaMaxChangeArgs);
			}
		}
        
		public int SamplingProgressValue
		{ 
			get { return (int)calibration.samplingProgressValue;}
			set 
			{ 
				calibration.samplingProgressValue = value; 
				NotifyPropertyChanged(samplingProgressValueChangeArgs);
			}
		}

		public bool SamplingProgressBusy
		{ 
			get { return calibration.samplingProgressBusy;}
			set 
			{ 
				calibration.samplingProgressBusy = value; 
				NotifyPropertyChanged(samplingProgressBusyChangeArgs);
			}
		}

        public SettingsModel Settings
        {
            get { return this.settings; }
            set
            {
                settings = value;
				NotifyPropertyChanged(settingsChangeArgs);

            }
        }

        #endregion

        /// <summary>
        /// Acts only while Status is Running. A close after a pass (Status Passed) or an abort
        /// (Status Idle) therefore falls through silently. For a timeout, the prompt reads
        /// "Calibration Time Expired. .Try Again?".
        /// </summary>
        void Fail(string msg)
        {
            if (Status == TestStatus.Running)
            {
                Status = TestStatus.Failed;
                Message = msg;

                if (messageBoxService.ShowYesNo("Calibration " + Message + " .Try Again?", CustomDialogIcons.Question) == CustomDialogResults.Yes)
                {
                    // A null argument keeps the previous mode and titles. The view has already
                    // unloaded at this point, so IsShowing is false and the popup is shown afresh.
                    StartCalibrationCommand.Execute(null);
                    return;
                }
                CloseActivePopUpCommand.Execute(true);
            }
        }
        /// <summary>
        /// Readies a fresh run: it sets the countdown back to MYTIMEOUT, disables Start until the
        /// first tick and restarts the timer.
        /// </summary>
        private void InitVars()
        {
			IsShowing = true;
			closing = false;
			// Default reason reported if the window unloads without CloseWindowCommand supplying
			// one.
			failMessage = "Closed Window";
			CanStart = false;
			this.timeout = new TimeSpan();
			TimeRemaining = MYTIMEOUT;
            this.timer.Start();
        }

        /// <summary>
        /// Stops the countdown before calling Fail. The Tick handler is detached here, so ticks
        /// after a later show depend on InitialiseViewAwareService attaching it again.
        /// </summary>
        private void ViewAwareStatusService_ViewUnloaded()
        {
			IsShowing = false;
			this.timer.Stop();
			this.timer.Tick -= OnTimerTick;

			Fail(failMessage);
        }

        /// <summary>
        /// Hands the popup and screen size to the calibration, rebuilds the stencil list from image
        /// files in a Templates folder beside the executing assembly, then starts a new run. If the
        /// view is some other type, the stencils and the timer still start, but drawing is skipped
        /// because view stays null.
        /// </summary>
        private void ViewAwareStatusService_ViewLoaded()
        {
            StylusCalibrationPopup view = ViewAwareStatusService.View as StylusCalibrationPopup;
            if (view != null)
            {
                this.view = view;
                calibration.View = view;
                view.ScreenWidth = ScreenWidth;
                view.ScreenHeight = ScreenHeight;
                ResetStylus();
            }
            stencilList = new List<Stencil>();
            string stencilDirPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\\\" + "Templates" + "\\\\";
            if (Directory.Exists(stencilDirPath))
            {
                List<string> fileList = Directory.GetFiles(stencilDirPath).ToList();
                // The match is a substring test on the lowercased path, so case is ignored and any
                // name containing .jpg or .png passes.
                foreach (String fileName in fileList)
                    if (fileName.ToLower().Contains(".jpg") || fileName.ToLower().Contains(".png"))
                        stencilList.Add(new Stencil(fileName,stencilDirPath));
          
            }
            // Defaults to the fourth template only when at least four exist; otherwise no stencil
            // is loaded.
            if (stencilList.Count > 3)
                CurrentStencil = stencilList[3];
            InitVars();
        }

        /// <summary>
        /// Status is set to Passed before the popup closes, so the Fail call that the unload
        /// triggers does nothing.
        /// </summary>
        private void CloseMeUp()
        {
            Status = TestStatus.Passed;
            Mediator.Instance.NotifyColleagues<StylusCalibrationViewModel>("StylusCalibrationCompleteMessage", this);
            CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// When called off the dispatcher thread, queues itself asynchronously onto that thread
        /// with true as the state, and returns.
        /// </summary>
        public void CheckStatus(object stateInfo)
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action<object>(CheckStatus), true);
                return;
            }
        }
        /// <summary>
        /// Runs once a second on the dispatcher. For example, after 10 ticks with no stylus-down,
        /// timeout is 10 s and TimeRemaining is 50; at 60 ticks it reaches 0 and the window closes
        /// with "Time Expired.".
        /// </summary>
        private void OnTimerTick(object o, EventArgs e)
        {
            this.timeout = this.timeout.Add(TimeSpan.FromSeconds(1));
			TimeRemaining = MYTIMEOUT - timeout.TotalSeconds;
			
			// The closing check stops an expiring countdown from turning a finished calibration
			// into a failure.
			if (TimeRemaining <= 0 &&  ! closing)
            {
                this.CloseWindowCommand.Execute("Time Expired.");
			}
			// With closeDelay at 3, the first three ticks take it to 2, 1 and 0, and the fourth
			// tick calls CloseMeUp.
			if (closing)
			{
				if (closeDelay > 0)
				{
					--closeDelay;
				}
				else
				{
					 CloseMeUp();
					 
				}
			}
			// Uses the seconds component, not TotalSeconds, so Start enables from the first tick.
			// Nothing here sets it back to false; only InitVars does.
			if (timeout.Seconds > 0)
				CanStart = true;

		}

        /// <summary>
        /// Each new touch restarts the full countdown, so the window times out only after MYTIMEOUT
        /// seconds with no stylus-down or reset.
        /// </summary>
        public void StylusDown(Touch p1)
        {
			if (closing)
				return;

			calibration.StylusDown(p1.Id);

			timeout = TimeSpan.Zero;
			UpdateProperties();
        }

        /// <summary>
        /// Draws the stroke only while the popup is showing and feeds p1's width to the sampler. It
        /// refreshes progress on every move, but the full size set only once the calibration is
        /// Ready or Done.
        /// </summary>
        public void StylusMove(Touch p1, Touch p2, bool lineMode, bool stylusEnable,DrawColorMode mode)
        {
			if (closing)
				return;
			
			if (view != null & IsShowing)
				view.Draw(p1, p2, lineMode, stylusEnable, mode);
			
			calibration.StylusMove(p1.Width, p1.Id);
			NotifyPropertyChanged(samplingProgressValueChangeArgs);
			NotifyPropertyChanged(samplingProgressBusyChangeArgs);

			if (calibration.Ready || calibration.Done)
				UpdateProperties();

			// On completion, the sample is drawn and the delayed close begins. Later input returns
			// early because closing is set.
			if (calibration.Done && view != null)
			{
				view.DrawStylusSample(StylusSizeMM, StylusSizeMin, StylusSizeMax, this.mode == StylusMode.Erase);
	     		closing = true;
	     		closeDelay = CLOSEDELAY;  // Delay window close a few seconds
			}
			return;
        }

        /// <summary>
        /// Lifting the stylus can also complete sampling, so this repeats the completion check from
        /// StylusMove.
        /// </summary>
        public void StylusUp(Touch p1)
        {
			if (closing)
				return;

			calibration.StylusUp(p1.Id);
			UpdateProperties();

			if (calibration.Done && view != null)
			{
				view.DrawStylusSample(StylusSizeMM, StylusSizeMin, StylusSizeMax, mode == StylusMode.Erase);
			
	     		closing = true;
	     		closeDelay = CLOSEDELAY;  // Delay window close a few seconds
			}

        }

        /// <summary>
        /// The timer is created here rather than in the constructor. A DispatcherTimer built this
        /// way ticks on the dispatcher of the calling thread.
        /// </summary>
        public void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService)
        {
            this.ViewAwareStatusService = viewAwareStatusService;
            this.ViewAwareStatusService.ViewLoaded += ViewAwareStatusService_ViewLoaded;
            this.ViewAwareStatusService.ViewUnloaded += ViewAwareStatusService_ViewUnloaded;
        
            this.timer = new DispatcherTimer();
            this.timer.Interval = TimeSpan.FromSeconds(1);
            this.timer.Tick += OnTimerTick;
        }

        #region Commands execution methods

        /// <summary>
        /// Callback method to execute when StartCaliration command is executed
        /// Setup classes and binding for Popup window
        /// </summary>
        /// <param name="args">Calibration mode ("StylusDraw" or "StylusErase")</param>
        private void ExecuteStartCalibrationCommand(object args)
        {
			// An unrecognised or missing mode name leaves Mode, Name and SizeName as they were.
			string modeName = args as string;

			if (!string.IsNullOrEmpty(modeName))
			{
				if (modeName == "StylusDraw")
				{
					Mode = StylusMode.Draw;
					this.Name = "Stylus Calibration";
					this.SizeName = "Stylus Size:   ";
				}
				else if (modeName == "StylusErase")
				{
					Mode = StylusMode.Erase;
					this.Name = "Eraser Calibration";
					this.SizeName = "Eraser Size:   ";
				}
			}
          
			// Status becomes Running before the connection check. It is therefore Running even
			// when no device is connected and no popup opens.
			Status = TestStatus.Running;

			if (!TelreroUSB.Instance.IsConnected)
                return;

			// An already open popup is not shown again; its run is just restarted.
			if (!IsShowing)
			{
				uiVisualizerService.Show("StylusCalibrationPopup", this, false, null);
			}
            else
            {
                InitVars();
            }
        }

        /// <summary>
        /// Callback when User click on "X" component to close popup window. 
        /// (Not on close trigrred by CloseActivePopup Command)
        /// </summary>
        /// <param name="args">Reason for closing, reported if calibration fails</param>
        private void ExecuteCloseWindowCommand(object args)
        {
			// Stored for ViewUnloaded, which passes it to Fail. A non-string argument throws on
			// this cast.
			failMessage = (string) args;
			IsShowing = false;
			// Close Popup window
			CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// Callback to close popup. Cancel showing of popup. 
        /// </summary>
        /// <param name="args"> Not used</param>
        private void ExecuteAbortCalibrationCommand(object args)
        {
			IsShowing = false;
			// Setting Idle rather than leaving Running means the unload that follows doesn't
			// prompt to retry.
			Status = TestStatus.Idle;
           CloseActivePopUpCommand.Execute(true);
        }

        /// <summary>
        /// Callback to check if "Done" (calibration) was succesful and command
        /// can be executed
        /// </summary>
        /// <param name="args">Object that can be used in determing execution precondition</param>
        /// <returns>Returns true if command can be executed, otherwise false</returns>
        private bool CanExecuteDoneCalibrationCommand(object args)
        {
			// Enables the Done button only once calibration.Done is true.
			return calibration.Done; 
		}
        /// <summary>
        /// Runs once Done Command has been executed(callback from CanExecuteDoneCalibrationCommand)to
        /// complete the show/close operation of the popup
        /// </summary>
        /// <param name="args">not used</param>
        private void ExecuteDoneCalibrationCommand(object args)
        {
            CloseMeUp();
        }

        #endregion

        /// <summary>
        /// Raises change notifications for every calibration-backed property, because their values
        /// change inside the calibration object without passing through the setters.
        /// </summary>
        private void UpdateProperties()
        {
            NotifyPropertyChanged(stylusSizeMMChangeArgs);
            NotifyPropertyChanged(stylusSizePXChangeArgs);

            NotifyPropertyChanged(stylusSizeMinChangeArgs);
            NotifyPropertyChanged(stylusSizeMaxChangeArgs);

            NotifyPropertyChanged(stylusAreaMinChangeArgs);
            NotifyPropertyChanged(stylusAreaMaxChangeArgs);

            NotifyPropertyChanged(samplingProgressValueChangeArgs);
            NotifyPropertyChanged(samplingProgressBusyChangeArgs);

        }

        /// <summary>
        /// Clearing closing cancels any pending delayed close left by a finished run.
        /// </summary>
        private void ResetStylus()
        {
            calibration.Reset();
            this.closing = false;
            UpdateProperties();
        }
        /// <summary>
        /// Clears the drawing and restarts the countdown as well as the sampler.
        /// </summary>
        private void ExecuteResetCalibrationCommand(object args)
        {
            if (view != null)
                view.Clear();
			this.timeout = TimeSpan.Zero;

			ResetStylus();
        }

        #region Properties change notification proxies

        /// <summary>
        /// Event args are cached once per type from property lambdas, so the name passed to
        /// NotifyPropertyChanged follows the property.
        /// </summary>
        static PropertyChangedEventArgs isShowingChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.IsShowing);
		static PropertyChangedEventArgs dispatcherChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.Dispatcher);
		static PropertyChangedEventArgs canStartChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.CanStart);
		static PropertyChangedEventArgs timeRemainingChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.TimeRemaining);
		static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.Status);
		static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.Name);
		static PropertyChangedEventArgs sizenameChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.SizeName);
		static PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.Message);
        static PropertyChangedEventArgs stencilListChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StencilList);
        static PropertyChangedEventArgs currentStencilChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.CurrentStencil);
        static PropertyChangedEventArgs selectedStencilSourceChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.SelectedStencilSource);
        
		static PropertyChangedEventArgs stylusSizeMMChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusSizeMM);
		static PropertyChangedEventArgs stylusSizePXChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusSizePX);

		static PropertyChangedEventArgs stylusSizeMinChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusSizeMin);
		static PropertyChangedEventArgs stylusSizeMaxChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusSizeMax);

		static PropertyChangedEventArgs stylusAreaMinChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusAreaMin);
		static PropertyChangedEventArgs stylusAreaMaxChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.StylusAreaMax);

		static PropertyChangedEventArgs samplingProgressValueChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.SamplingProgressValue);
		static PropertyChangedEventArgs samplingProgressBusyChangeArgs = ObservableHelper.CreateArgs<StylusCalibrationViewModel>(x => x.SamplingProgressBusy);

		static PropertyChangedEventArgs settingsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Settings);

        #endregion

    }
}
