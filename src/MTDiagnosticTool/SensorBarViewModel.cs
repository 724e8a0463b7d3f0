/*
 * Represents one sensor bar for binding: its revision string, status, id and a list of camera view
 * models sized when it is built. Setters store the value and raise its change. RevisionNumber and
 * Status also raise the change of the property computed from them, so views showing
 * HasRevisionNumber or ShortStatusDescription refresh too. CameraSelectCommand passes a chosen
 * camera on to that camera's own selection command. Clone makes a copy with the same camera count
 * and a clone of each camera in the same slot.
 */
using Telrero.USBLib;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;

namespace MTDiagnosticTool
{
    [ExportViewModel("SensorBarViewModel")]
    public class SensorBarViewModel : ViewModelBase
    {
        #region Static Properties
        //property change notification
        static PropertyChangedEventArgs revisionNumberChangeArgs =
            ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.RevisionNumber);

        static PropertyChangedEventArgs hasrevisionNumberChangeArgs =
           ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.HasRevisionNumber);

        static PropertyChangedEventArgs camerasChangeArgs =
            ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.Cameras);

        static PropertyChangedEventArgs statusChangeArgs =
            ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.Status);

        static PropertyChangedEventArgs shortStatusDescriptionChangeArgs =
            ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.ShortStatusDescription);

        static PropertyChangedEventArgs idChangeArgs =
           ObservableHelper.CreateArgs<SensorBarViewModel>(x => x.Id);
        #endregion

        #region Fields
        private string revisionNumber;
        private ObservableCollection<CameraViewModel> cameras= new ObservableCollection<CameraViewModel>();
        private SensorBarStatus status;
        private int id;


        #endregion
        #region Constructors
        [ImportingConstructor]
        public SensorBarViewModel(int numCameras)
        {
            // A numCameras of 0 or less leaves Cameras empty; e.g. 4 yields four default cameras
            // at indexes 0 to 3, and Clone relies on those slots existing.
            for (int i = 0; i < numCameras; i++)
            {
                this.Cameras.Add(new CameraViewModel());
            }

            CameraSelectCommand = new SimpleCommand<object, object>(ExecuteCameraSelectCommand);

        }
        #endregion

        public SimpleCommand<object, object> CameraSelectCommand { get; private set; }
        #region Properties
        public string RevisionNumber
        {
            get { return revisionNumber; }
            set 
            {
                revisionNumber = value;
                NotifyPropertyChanged(revisionNumberChangeArgs);
                // HasRevisionNumber is computed from this field and raises nothing itself, so its
                // change is raised here.
                NotifyPropertyChanged(hasrevisionNumberChangeArgs);
            }
        }

        public bool HasRevisionNumber
        {
            // False for null, empty or exactly "0.00"; e.g. "1.02" gives true, and "0.0" also
            // gives true because only that exact text is excluded.
            get { return !string.IsNullOrEmpty(revisionNumber) && revisionNumber != "0.00"; }
            
            // Assigning does nothing; the value always comes from the revision string.
            set {}
        }

        public ObservableCollection<CameraViewModel> Cameras
        {
            get { return cameras; }
            set
            {
                cameras = value;
                NotifyPropertyChanged(camerasChangeArgs);
            }
        }

        public SensorBarStatus Status
        {
            get { return status; }
            set 
            {
                status = value;
                NotifyPropertyChanged(statusChangeArgs);
                // ShortStatusDescription is read from Status, so its change is raised with it.
                NotifyPropertyChanged(shortStatusDescriptionChangeArgs);
            }
        }

        public string ShortStatusDescription
        {
            get { return Status.GetShortDescription(); }
        }

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// The camera chosen in the bar's view (the command parameter) is selected as a click on
        /// it would: through its own command, which tells the colleagues.
        /// </summary>
        private void ExecuteCameraSelectCommand(Object args)
        {
            // A null parameter, or one that is not a CameraViewModel, is ignored. CanExecute is
            // checked first so the camera's own rule can block the selection.
            CameraViewModel camera = args as CameraViewModel;
            if (camera != null && camera.SelectedCameraEventToVMFiredCommand.CanExecute(null))
            {
                camera.SelectedCameraEventToVMFiredCommand.Execute(null);
            }
        }
        #endregion
        #region Methods
        public SensorBarViewModel Clone()
        {
            // Building the copy with the same count makes every index below Cameras.Count valid,
            // so the loop can replace slots instead of adding. The placeholder cameras are then
            // replaced, and the copy gets its own CameraSelectCommand from the constructor.
            SensorBarViewModel sensorBarViewModel = new SensorBarViewModel(this.cameras.Count);
            sensorBarViewModel.RevisionNumber = this.RevisionNumber;
            sensorBarViewModel.Id = this.Id;
            // Status is assigned rather than cloned, and assigning it also raises
            // ShortStatusDescription on the copy.
            sensorBarViewModel.Status = this.Status;
            for (int i = 0; i < Cameras.Count; i++)
            {
                sensorBarViewModel.Cameras[i] = Cameras[i].Clone();
            }
            return sensorBarViewModel;
        }
        #endregion
    }
}
