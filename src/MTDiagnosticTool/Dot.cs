using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Input;
using Cinch;
using MEFedMVVM.ViewModelLocator;

using MTDiagnosticTool.Helpers;
using NLog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MTDiagnosticTool {
	/// <summary>
    /// Blinking Dot (non-user control)
	/// </summary>
	[ExportViewModel("Dot")]
	public class Dot : ViewModelBase {

        #region Fields

        /// <summary>
        /// When true, setting Width also sets CornerRadius to half the width, so a square dot is
        /// drawn as a circle.
        /// </summary>
        bool useRadius = true;

        bool complete = false;
        int id = 0;
        bool isBlinking = false;


        double x;
        double y;
        double width;
        double height;
        double cornerRadius = 0.0;

        #endregion

        #region Presentation Properties

        [ImportingConstructor]
        public Dot(int index) {
            id = index;
            DotTapEventToVMFiredCommand = new SimpleCommand<object, EventToCommandArgs>(ExecuteDotTapEventToVMFiredCommand);
        }

        public SimpleCommand<object, EventToCommandArgs> DotTapEventToVMFiredCommand { get; private set; }

        public bool UseRadius {
            get { return useRadius; }
            set {
                useRadius = value;
                NotifyPropertyChanged(useRadiusChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets whether the Dot is blinking.
        /// </summary>
        public bool IsBlinking {
            get { return isBlinking; }
            set {
                isBlinking = value;
                NotifyPropertyChanged(isBlinkingChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets if the Dot has been tapped
        /// </summary>
        public bool Complete {
            get { return complete; }
            set {
                complete = value;
                NotifyPropertyChanged(completeChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the Id
        /// </summary>
        public int Id {
            get { return id; }
            set {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the corner radius of the rectangle 
        /// </summary>
        public double CornerRadius {
            get { return cornerRadius; }
            set {
                cornerRadius = value;
                NotifyPropertyChanged(cornerRadiusChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the x coordinate of the rectangle relative to the upper-left corner 
        /// of the drawing surface of the Canvas in which it lives
        /// </summary>
        public double X {
            get { return x; }
            set {
                x = value;
                NotifyPropertyChanged(xChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the y coordinate of the rectangle relative to the upper-left corner 
        /// of the drawing surface of the Canvas in which it lives
        /// </summary>
        public double Y {
            get { return y; }
            set {
                y = value;
                NotifyPropertyChanged(yChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the width of the rectangle
        /// </summary>
        public double Width {
            get { return width; }
            set {
                width = value;

                // UseRadius is read only at this point. Set it before Width, because changing it
                // later does not update CornerRadius.
                if(useRadius) {
                    CornerRadius = width / 2;
                } else {
                    CornerRadius = 0;
                }

                NotifyPropertyChanged(widthChangeArgs);
            }
        }

        /// <summary>
        /// Gets or sets the height of the rectangle
        /// </summary>
        public double Height {
            get { return height; }
            set {
                height = value;
                NotifyPropertyChanged(heightChangeArgs);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called when the Dot is tapped
        /// </summary>
        private void ExecuteDotTapEventToVMFiredCommand(EventToCommandArgs args) {
            Complete = true;

            MouseButtonEventArgs me = (MouseButtonEventArgs)args.EventArgs;
            me.Handled = true;

            Mediator.Instance.NotifyColleagues("DotTapMessage", this);
        }

        #endregion

        #region Changed Event Args

        static readonly PropertyChangedEventArgs useRadiusChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.UseRadius);
        static readonly PropertyChangedEventArgs isBlinkingChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.IsBlinking);
        static readonly PropertyChangedEventArgs completeChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.Complete);
        static readonly PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.Id);
        static readonly PropertyChangedEventArgs cornerRadiusChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.CornerRadius);
        static readonly PropertyChangedEventArgs xChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.X);
        static readonly PropertyChangedEventArgs yChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.Y);
        static readonly PropertyChangedEventArgs widthChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.Width);
        static readonly PropertyChangedEventArgs heightChangeArgs = ObservableHelper.CreateArgs<Dot>(x => x.Height);
        #endregion
    }
}
