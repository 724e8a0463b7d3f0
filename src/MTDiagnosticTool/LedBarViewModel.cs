/*
 * Holds the bindable state of one LED bar: its camera, orientation and alignment, the LED index
 * range for that orientation, its LEDs and the direction they run in. Every settable property
 * stores the value and then raises its change through an event-args object cached once per type,
 * so bound views refresh. No setter compares with the old value, so assigning the same value still
 * notifies. Clone builds a copy with its own LED collection filled with cloned LEDs.
 */
using Telrero.USBLib;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace MTDiagnosticTool
{
    [ExportViewModel("LedBarViewModel")]
    public class LedBarViewModel : ViewModelBase
    {
        #region Static Properties
        //property change notification
        static PropertyChangedEventArgs idChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.Id);

        /// <summary>
        /// Each args object is built once from a property expression, so the notified name follows
        /// the property and no args object is made per change.
        /// </summary>
        static PropertyChangedEventArgs ledOrientationChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.LEDOrientation);

        static PropertyChangedEventArgs ledRangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.LedRange);

        static PropertyChangedEventArgs ledsChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.Leds);

        static PropertyChangedEventArgs currentCameraChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.CurrentCamera);

        static PropertyChangedEventArgs orientationChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.Orientation);

        static PropertyChangedEventArgs alignmentChangeArgs =
            ObservableHelper.CreateArgs<LedBarViewModel>(x => x.Alignment);


        #endregion

        #region Fields
        private Camera currentCamera;
        private Orientation orientation;
        private Alignment alignment;
        private int id;

        //this is the LED range for the current camera orientation
        private IEnumerable<int> ledRange;
        /// <summary>
        /// Created with the object so Clone and callers can add LEDs without a null check; the
        /// setter instead swaps in a whole collection and notifies.
        /// </summary>
        private ObservableCollection<Led> leds = new ObservableCollection<Led>();

        /// <summary>
        /// A new bar starts counter-clockwise until the setter changes it.
        /// </summary>
        private LEDOrientation ledOrientation = LEDOrientation.CounterClockwise;

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        public LEDOrientation LEDOrientation
        {
            get { return ledOrientation; }
            set
            {
                ledOrientation = value;
                NotifyPropertyChanged(ledOrientationChangeArgs);
            }
        }

        public string Name
        {
            get 
            {
                // Built from Id on each read, e.g. Id 3 gives "LED Bar 3".
                return string.Format("LED Bar {0}", Id);
            }
        }
        #endregion
        #region Constructors
        [ImportingConstructor]
        public LedBarViewModel()
        {
        }
        #endregion
        #region Properties
        /// <summary>
        /// Kept exactly as given and not copied, so whoever set it still holds the same sequence
        /// object.
        /// </summary>
        public IEnumerable<int> LedRange
        {
            get { return ledRange; }
            set
            {
                ledRange = value;
                NotifyPropertyChanged(ledRangeArgs);
            }
        }

        public ObservableCollection<Led> Leds
        {
            get { return leds; }
            set
            {
                leds = value;
                NotifyPropertyChanged(ledsChangeArgs);
            }
        }

        public Camera CurrentCamera
        {
            get { return currentCamera; }
            set
            {
                currentCamera = value;
                NotifyPropertyChanged(currentCameraChangeArgs);
            }
        }

        public Orientation Orientation
        {
            get { return orientation; }
            set
            {
                orientation = value;
                NotifyPropertyChanged(orientationChangeArgs);
            }
        }

        public Alignment Alignment
        {
            get { return alignment; }
            set
            {
                alignment = value;
                NotifyPropertyChanged(alignmentChangeArgs);
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Settings go through the copy's setters, so the copy raises a change for each one. It
        /// shares this bar's LedRange sequence object, while its Leds collection is new and holds
        /// Led.Clone() results in the same order.
        /// </summary>
        public LedBarViewModel Clone()
        {
            LedBarViewModel ledBarViewModel = new LedBarViewModel();
            ledBarViewModel.CurrentCamera = this.CurrentCamera;
            ledBarViewModel.Orientation = this.Orientation;
            ledBarViewModel.Alignment = this.Alignment;
            ledBarViewModel.Id = this.Id;
            ledBarViewModel.LedRange = this.LedRange;
            ledBarViewModel.LEDOrientation = this.LEDOrientation;
            // The clones go into the copy's own fresh collection, so adding or removing LEDs on
            // one bar leaves the other's list alone.
            foreach(var cameraLed in this.Leds)
            {
                ledBarViewModel.Leds.Add(cameraLed.Clone());
            }
            return ledBarViewModel;
        }
        #endregion
    }
}
