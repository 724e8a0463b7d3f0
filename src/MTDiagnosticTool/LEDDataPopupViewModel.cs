/*
 * Fills a popup's LED bars with one camera's LED data and keeps that camera marked as selected. A
 * camera arrives either through the mediator message "CameraSelectedMessageEx" or through
 * InitialSelectedCamera. CameraSelectedMessageSink finds the enabled camera with the same Id among
 * the SensorBarsVM cameras and copies its LEDs into each LedBarViewModel by LedRange. When the
 * setup configuration holds that camera, it also works out each LED's Min and Max limits and
 * counts failed LEDs. SensorBarsVM, LedBars, SetupConfiguration and Settings must be assigned
 * before the popup is opened. ZoomOutCommand resets the popup chart to its full range.
 */
namespace MTDiagnosticTool
{
    #region Using Directives

    using Cinch;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.IO;
    using System.Collections.ObjectModel;
    using System.Windows.Threading;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.Charting;
    using System.Windows.Controls;
    using Telrero.USBLib;

    using System.Windows.Media;
    using System.Xml.Serialization;
    using System.ComponentModel.Composition;

    #endregion

    //viewmodel used to display the LEDData for a camera
    public class LEDDataPopupViewModel : ViewModelBase, IViewStatusAwareInjectionAware
    {
        #region Constructor

        /// <summary>
        /// MEF supplies both services through this constructor. The bar lists start empty, so a
        /// camera processed before the caller assigns SensorBarsVM and LedBars matches nothing and
        /// changes nothing.
        /// </summary>
        [ImportingConstructor]
        public LEDDataPopupViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;

            this.ledBars = new List<LedBarViewModel>();
            this.sensorBarsVM = new List<SensorBarViewModel>();
            this.selectedCamera = null;

            this.ShowLedDataChartCommand = new SimpleCommand<Object, Object>(this.ExecuteShowLedDataChartCommand);

            this.ZoomOutCommand = new SimpleCommand<Object, Object>(this.ExecuteZoomOutCommand);

            // Each instance registers its own handler for the same message, so one selection
            // broadcast reaches every open popup. The parentLEDDataPopupVM checks in the sink
            // decide which popup acts on it.
            Mediator.Instance.RegisterHandler<CameraViewModel>("CameraSelectedMessageEx", CameraSelectedMessageSink);
            // Captures the dispatcher of the thread that constructs the view model and exposes it
            // through the Dispatcher property.
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Returns both chart axes to their whole range after the user has zoomed in on the LED
        /// chart.
        /// </summary>
        private void ExecuteZoomOutCommand(Object args)
        {
            // Get a handle on the popup window from the currently active window
            LedDataPopup window = this.ViewAwareStatusService.View as LedDataPopup;
            // This depends on InitialiseViewAwareService having stored the view-status service
            // first. If the view is not a LedDataPopup, nothing is reset.
            if (window == null)
            {
                return;
            }

            // Get handle on main Grid panel in popup window
            Grid gridPanel = window.LayoutRoot;

            // Reset selection range to full when zoom out button is clicked
            if(gridPanel != null)
            {
                // The chart is looked up by its XAML name "radChart". If that name changes,
                // FindName returns null and the command does nothing.
                RadChart chart = (RadChart)gridPanel.FindName("radChart");
                if (chart != null)
                {
                    // A selection range from 0 to 1 covers the whole axis as a fraction, which
                    // undoes any zoom.
                    chart.DefaultView.ChartArea.ZoomScrollSettingsX.SetSelectionRange(0, 1);
                    chart.DefaultView.ChartArea.ZoomScrollSettingsY.SetSelectionRange(0, 1);
                }
            }
        }

        #endregion

        #region IViewAwareStatus Members

        // private backing field for the IViewAwareStatus interface which enables us 
        // to determine the context which a viewModel is running withinin
        IViewAwareStatus viewAwareStatusService;

        private IViewAwareStatus ViewAwareStatusService
        {
            get;
            set;
        }

        #endregion

        #region IViewStatusAwareInjectionAware implementation

        /// <summary>
        /// Method that will be injected to initialise the Status awareness service
        /// </summary>
        /// <param name="viewAwareStatusService"></param>
        public void InitialiseViewAwareService(IViewAwareStatus viewAwareStatusService)
        {

            // ExecuteZoomOutCommand reads this service to reach the popup window, so zooming out
            // needs this call to have happened first.
            this.ViewAwareStatusService = viewAwareStatusService;

        }

        #endregion

        #region Data

        private IMessageBoxService messageBoxService;
        private IUIVisualizerService uiVisualizerService;
        private Dispatcher dispatcher;

        private List<SensorBarViewModel> sensorBarsVM;
        private List<LedBarViewModel> ledBars;
        private ObservableCollection<SensorBarControl> sensorBars = new ObservableCollection<SensorBarControl>();

        private CameraViewModel selectedCamera;

        /// <summary>
        /// The sink reads VisibilityUsage, UseLEDRangeValues and both thresholds from this field
        /// whenever the setup holds the selected camera. If it is null there, the resulting
        /// exception is shown as an error message.
        /// </summary>
        public SettingsModel Settings;
        private Configuration setupConfiguration;
        /// <summary>
        /// When true, the popup shows file data: the label becomes "File: ", no setup configuration
        /// is created, and cameras without a parent popup are ignored.
        /// </summary>
        public bool LEDDataFromXMLFile;
        private int totalFailedLeds;
        private string revisionNumber;

        public Color LedFailColor = Color.FromArgb(255, 220, 190, 40);

        /// <summary>
        /// This prefix is shown before the device name. InitialSelectedCamera changes it for file
        /// data.
        /// </summary>
        private string ledDataType = "Device: ";
        private string deviceName;

        private SolidColorBrush ledFailColorBrush = new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));

        #endregion

        #region Notification members

        /// <summary>
        /// Each property caches its change arguments once in a static field. Every setter raises
        /// PropertyChanged even when the new value equals the old one.
        /// </summary>
        private static PropertyChangedEventArgs deviceNameChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.DeviceName);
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

        private static PropertyChangedEventArgs revisionNumberChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.RevisionNumber);
        public string RevisionNumber
        {
            get
            {
                return this.revisionNumber;
            }
            set
            {
                this.revisionNumber = value;
                NotifyPropertyChanged(revisionNumberChangeArgs);
            }
        }

        private static PropertyChangedEventArgs ledFailColorBrushChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.LedFailColorBrush);
        public SolidColorBrush LedFailColorBrush
        {
            get
            {
                return this.ledFailColorBrush;
            }
            set
            {
                this.ledFailColorBrush = value;
                this.NotifyPropertyChanged(LEDDataPopupViewModel.ledFailColorBrushChangeArgs);
            }
        }

        private static PropertyChangedEventArgs totalFailedLedsChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.TotalFailedLeds);
        public int TotalFailedLeds
        {
            get
            {
                return this.totalFailedLeds;
            }
            set
            {
                this.totalFailedLeds = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.totalFailedLedsChangeArgs);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Gets the Command to show the  SensorBarPopup
        /// </summary>
        public SimpleCommand<object, object> ShowLedDataChartCommand { get; set; }

        public SimpleCommand<object, object> ZoomOutCommand { get; set; }

        #endregion

        #region Dispatcher

        private static PropertyChangedEventArgs dispatcherChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.Dispatcher);
        public Dispatcher Dispatcher
        {
            get
            {
                return this.dispatcher;
            }
            set
            {
                this.dispatcher = value;
                this.NotifyPropertyChanged(LEDDataPopupViewModel.dispatcherChangeArgs);
            }
        }

        #endregion Dispatcher

        #region SelectedCamera

        private static PropertyChangedEventArgs selectedCameraChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.SelectedCamera);
        public CameraViewModel SelectedCamera
        {
            get
            {
                return this.selectedCamera;
            }
            set
            {
                this.selectedCamera = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.selectedCameraChangeArgs);
            }
        }

        #endregion SelectedCamera

        #region Led Bars

        private static PropertyChangedEventArgs ledBarsChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.LedBars);
        public List<LedBarViewModel> LedBars
        {
            get
            {
                return this.ledBars;
            }
            set
            {
                this.ledBars = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.ledBarsChangeArgs);
            }
        }

        #endregion

        #region SensorBars VM

        private static PropertyChangedEventArgs sensorBarsVMChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.SensorBarsVM);
        public List<SensorBarViewModel> SensorBarsVM
        {
            get
            {
                return this.sensorBarsVM;
            }
            set
            {
                this.sensorBarsVM = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.sensorBarsVMChangeArgs);
            }
        }

        #endregion

        #region SensorBars Control

        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.SensorBars);
        public ObservableCollection<SensorBarControl> SensorBars
        {
            get
            {
                return this.sensorBars;
            }
            set
            {
                this.sensorBars = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.sensorBarsChangeArgs);
            }
        }

        #endregion

        #region Setup Configuration

        private static PropertyChangedEventArgs setupConfigurationChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.SetupConfiguration);
        public Configuration SetupConfiguration
        {
            get
            {
                return this.setupConfiguration;
            }
            set
            {
                this.setupConfiguration = value;
                NotifyPropertyChanged(LEDDataPopupViewModel.setupConfigurationChangeArgs);
            }
        }

        #endregion

        #region LEDData Type

        private static PropertyChangedEventArgs ledDataTypeChangeArgs = ObservableHelper.CreateArgs<LEDDataPopupViewModel>(x => x.LedDataType);
        public string LedDataType
        {
            get
            {
                return this.ledDataType;
            }
            set
            {
                this.ledDataType = value;
                this.NotifyPropertyChanged(LEDDataPopupViewModel.ledDataTypeChangeArgs);
            }
        }

        #endregion

        /// <summary>
        /// Picks the camera the popup opens with and pushes it through the same path a mediator
        /// message takes.
        /// </summary>
        public void InitialSelectedCamera()
        {
            // If data has been opened from a file, then set LEDDataType to label file data
            if (this.LEDDataFromXMLFile == true)
                this.LedDataType = "File: ";

            // Get the model of the selected camera (the first camera when none is selected or its id
            // is not among the copies) and select it
            IEnumerable<CameraViewModel> cameras = SensorBarsVM.SelectMany(x => x.Cameras);
            // First() throws when SensorBarsVM holds no cameras. This method has no try block, so
            // the exception reaches the command that opened the popup. For example, if the
            // previous selection had Id 3 and no copy has Id 3, the first camera of the first bar
            // is used.
            CameraViewModel camera = cameras.FirstOrDefault(x => this.SelectedCamera != null && x.Id == this.SelectedCamera.Id) ?? cameras.First();
            camera.IsSelected = true;
            // Calling the sink directly rather than broadcasting means only this popup processes
            // the camera.
            this.CameraSelectedMessageSink(camera); 

        }

        /// <summary>
        /// The attribute marks the sink for the mediator, and the constructor also registers it
        /// explicitly under the same message name.
        /// </summary>
        [MediatorMessageSink("CameraSelectedMessageEx")]
        void CameraSelectedMessageSink(CameraViewModel camera)
        {
            CameraViewModel cameraData = null;

            try
            {
                // A camera tagged with another popup belongs to that popup, and an untagged camera
                // belongs to the live device view, so a popup showing file data ignores it.
                // Because camera is dereferenced here, a null camera throws and the exception is
                // reported below.
                if (camera.parentLEDDataPopupVM != null && camera.parentLEDDataPopupVM != this)
                    return;
                else if (camera.parentLEDDataPopupVM == null && this.LEDDataFromXMLFile == true)
                    return;

                if (camera != null)
                {
                    // don't process unnecessary Mediator messages
                    if (camera.Leds.Count == 0)
                        return;

                    // In device mode, a setup configuration with no sensor bars is created before
                    // any limits are looked up. File data skips this.
                    if (LEDDataFromXMLFile == false && Enumerable.Count(XMLConfigReader.Instance.SetupConfiguration.SensorBars) == 0)
                        XMLConfigReader.Instance.CreateConfig(null, null);


                    // Every other camera is deselected. If several enabled copies share the Id,
                    // the last one visited becomes cameraData.
                    foreach (SensorBarViewModel sensorBar in this.SensorBarsVM)
                    {
                        foreach (CameraViewModel cameraTemp in sensorBar.Cameras)
                        {
                            // Only an enabled camera with a matching Id becomes cameraData. If
                            // none matches, cameraData stays null and the LED bars are left as
                            // they are below.
                            if (camera.Id.Equals(cameraTemp.Id) && cameraTemp.Status == CameraStatus.OK)
                            {
                                cameraData = cameraTemp;
                                cameraData.IsSelected = true;
                            }
                            else
                                cameraTemp.IsSelected = false;
                        }
                    }

                    if (cameraData == null)
                        return;

                    // The count is reset only for the camera whose LEDs fill the bars below.
                    TotalFailedLeds = 0;

                    // Each bar is cleared and refilled, so bars never keep LEDs from the
                    // previously selected camera. The setup camera is fetched again for every bar,
                    // and a null SetupConfiguration throws into the catch below.
                    foreach (LedBarViewModel ledBar in this.ledBars)
                    {
                        ledBar.Leds.Clear();
                        Camera originalCamera = this.SetupConfiguration.GetCameraById(camera.Id);

                        // LedRange holds indexes into the camera's Leds list. An index past its
                        // end throws and is reported as an error.
                        foreach (int ledIndex in ledBar.LedRange)
                        {
                                // Limits are worked out and failures counted only when the setup
                                // holds this camera and VisibilityUsage is File. Otherwise the LEDs
                                // are shown as they are and TotalFailedLeds stays 0.
                                if (originalCamera != null && Settings.VisibilityUsage == VisibilityUsage.File)
                                {
                                    if(Settings.UseLEDRangeValues)
                                    {
                                        // With range values on, both limits are overwritten: the
                                        // setup camera's own Max and Min are used if it has them,
                                        // otherwise the setup Value is scaled and truncated. For
                                        // example, Value 201 with thresholds 1.5 and 0.5 gives Max
                                        // 301 and Min 100.
                                        cameraData.Leds[ledIndex].Max = (!originalCamera.Leds[ledIndex].Max.HasValue) ? (int?)((int)((double)originalCamera.Leds[ledIndex].Value * Settings.LedThresholdMax)) : originalCamera.Leds[ledIndex].Max;
                                        cameraData.Leds[ledIndex].Min = (!originalCamera.Leds[ledIndex].Min.HasValue) ? (int?)((int)((double)originalCamera.Leds[ledIndex].Value * Settings.LedThresholdMin)) : originalCamera.Leds[ledIndex].Min;
                                    }
                                    else
                                    {
                                        // With range values off, limits already on the displayed
                                        // LED are kept, and only missing ones are filled from the
                                        // scaled setup Value.
                                        if (!cameraData.Leds[ledIndex].Max.HasValue)
                                            cameraData.Leds[ledIndex].Max = (int?)((int)((double)originalCamera.Leds[ledIndex].Value * Settings.LedThresholdMax));
                                        if (!cameraData.Leds[ledIndex].Min.HasValue)
                                            cameraData.Leds[ledIndex].Min = (int?)((int)((double)originalCamera.Leds[ledIndex].Value * Settings.LedThresholdMin));
                                    }
                                    // Failures are counted after the limits are set, and only
                                    // inside this File-mode branch.
                                    if (cameraData.Leds[ledIndex].Status == LEDVisibilityStatus.Bad)
                                    {
                                        TotalFailedLeds = TotalFailedLeds + 1;
                                    }
                                }
                            ledBar.Leds.Add(cameraData.Leds[ledIndex]);
                        }
                    }

                    // Selecting the matched copy rather than the incoming camera keeps
                    // SelectedCamera pointing into this popup's own data. InitialSelectedCamera
                    // then finds it by Id on the next opening.
                    this.SelectedCamera = cameraData;
                }
            }
            catch (Exception ex)
            {
                // Any failure while filling the bars, including a null camera, is shown to the
                // user instead of propagating to the mediator.
                messageBoxService.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// The camera is selected before the popup is shown, so its bars are already filled when it
        /// appears. If selection throws, the popup is not opened.
        /// </summary>
        private void ExecuteShowLedDataChartCommand(object args)
        {
            this.InitialSelectedCamera();
            uiVisualizerService.Show("LedDataPopup", this, false, null);
        }
    }
}
