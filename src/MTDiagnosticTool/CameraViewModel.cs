/*
 * Holds one camera's state for the view: its id, status, selection flag and LEDs keyed by number,
 * with a change notification raised on each property set. A view event bound to the selection
 * command toggles selection only once Status is known. It then sends the camera out through the
 * Mediator, and a second message is skipped when LEDDataFromXMLFile is set. Clone makes a separate
 * copy that has its own Led objects.
 */
using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using MEFedMVVM.ViewModelLocator;
using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    [ExportViewModel("CameraViewModel")]
    public class CameraViewModel : ViewModelBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        [System.ComponentModel.Composition.ImportingConstructor]
        public CameraViewModel()
        {
            // The command is built per instance, so a clone gets its own command tied to the
            // clone's state.
            this.SelectedCameraEventToVMFiredCommand = new SimpleCommand<object, EventToCommandArgs>
                                                       (CanExecuteSelectedCameraEventToVMFiredCommand,
                                                                ExecuteSelectedCameraEventToVMFiredCommand);
        }

        public SimpleCommand<object, EventToCommandArgs> SelectedCameraEventToVMFiredCommand
        {
            get;
            private set;
        }

        #region Data

        /// <summary>
        /// Static change args are created once per property and shared by every instance; the
        /// setters raise them even when the new value equals the old one.
        /// </summary>
        static PropertyChangedEventArgs isSelectedChangeArgs = ObservableHelper.CreateArgs<CameraViewModel>(x => x.IsSelected);
        /// <summary>
        /// IsSelected
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                NotifyPropertyChanged(isSelectedChangeArgs);
            }
        }

        private int id;
        private bool isSelected;
        static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<CameraViewModel>(x => x.Status);
        /// <summary>
        /// Status
        /// </summary>
        public CameraStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged(statusChangeArgs);
            }
        }

        static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<CameraViewModel>(x => x.Id);
        /// <summary>
        /// Id
        /// </summary>
        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        static PropertyChangedEventArgs ledsChangeArgs = ObservableHelper.CreateArgs<CameraViewModel>(x => x.Leds);
        /// <summary>
        /// Leds
        /// </summary>
        public Dictionary<int, Led> Leds
        {
            get { return leds; }
            set
            {
                leds = value;
                NotifyPropertyChanged(ledsChangeArgs);
            }
        }

        /// <summary>
        /// Plain field with no change notification; when true, selecting this camera sends only the
        /// Ex message.
        /// </summary>
        public bool LEDDataFromXMLFile = false;

        public LEDDataPopupViewModel parentLEDDataPopupVM = null;

        private Dictionary<int, Led> leds = new Dictionary<int, Led>();
        /// <summary>
        /// A camera stays UNKNOWN until Status is set. Selection is ignored while in that
        /// state.
        /// </summary>
        private CameraStatus status = CameraStatus.UNKNOWN;
        #endregion

       
        #region Invoked Methods
        private bool CanExecuteSelectedCameraEventToVMFiredCommand(object args)
        {
            // The command reports itself runnable only while the camera is unselected.
            return !IsSelected;
        }

        private void ExecuteSelectedCameraEventToVMFiredCommand(EventToCommandArgs args)
        {
            if (Status != CameraStatus.UNKNOWN)
            {
                IsSelected = !isSelected;
                // Selection is flipped before either message is sent, so receivers already see the
                // updated IsSelected.
                Mediator.Instance.NotifyColleagues<CameraViewModel>("CameraSelectedMessageEx", this);
                if (!LEDDataFromXMLFile)
                    Mediator.Instance.NotifyColleagues<CameraViewModel>("CameraSelectedMessage", this);
            }
        }


        #endregion
        /// <summary>
        /// Clone a camera
        /// </summary>
        /// <returns></returns>
        public CameraViewModel Clone()
        {
            CameraViewModel c = new CameraViewModel();
            // Setting these on the clone raises the clone's own notifications; LEDDataFromXMLFile
            // and parentLEDDataPopupVM are not copied and keep their defaults.
            c.Id = this.Id;
            c.Status = this.Status;
            c.IsSelected = this.IsSelected;

            //copy the dictionary
            foreach (KeyValuePair<int, Led> pair in leds)
            {
                // Each copied Led is keyed by its own Id rather than the source key, and a
                // repeated Id makes Dictionary.Add throw.
                c.Leds.Add(pair.Value.Id, pair.Value.Clone());
            }
            return c;
        }
    }

}
