/*
 * Lets the user drag four corner grips on a canvas to set the mask edges, which are stored as
 * percentages in the Settings of a MainWindowViewModel DataContext. The grip's left-button-down
 * handler records which grip was pressed in the shared current Element. The canvas mouse-down
 * stores the start point and captures the mouse to that grip. Each mouse move converts the dragged
 * position into percentages of screenSize and writes the two edges that grip controls, and
 * mouse-up releases capture and resets current.
 */
using Cinch;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigMaskView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigMaskView", typeof(MTDiagnosticTool.ConfigMaskView))]
    public partial class ConfigMaskView : UserControl, IWorkSpaceAware
    {
        /// <summary>
        /// Drag state shared by all the mouse handlers; it is replaced with a fresh Element when a
        /// drag ends, so the next press starts with no grip.
        /// </summary>
        private Element current = new Element();

        public ConfigMaskView()
        {
            InitializeComponent();
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that were not preceded by a grip being recorded leave current empty and are
            // ignored.
            if (current.InputElement == null) return;
            current.X = Mouse.GetPosition((IInputElement)sender).X;
            current.Y = Mouse.GetPosition((IInputElement)sender).Y;
            // Capturing to the grip keeps move and up events coming while the pointer is outside
            // it.
            current.InputElement.CaptureMouse();
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (current.InputElement != null)
            {
                current.InputElement.ReleaseMouseCapture();
                current.IsDragging = false;
                current = new Element();
            }
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Any move with the left button held marks a drag; the update below still needs a grip
            // recorded in current.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                current.IsDragging = true;
            }

            if (current.IsDragging && current.InputElement != null)
            {
                double nextX = Mouse.GetPosition((IInputElement)sender).X;
                double nextY = Mouse.GetPosition((IInputElement)sender).Y;

                // The grip's current translation plus the pointer delta since the last event gives
                // where the grip should now sit.
                var renderTransform = ((UIElement)current.InputElement).RenderTransform;
                double offsetX = renderTransform.Value.OffsetX;
                double offsetY = renderTransform.Value.OffsetY;

                var element = canvas.FindName(current.Name);

                if (element is Rectangle)
                {
                    var vm = this.DataContext as MainWindowViewModel;

                    var nextYFinal = offsetY + nextY - current.Y;
                    var nextXFinal = offsetX + nextX - current.X;

                    // Converts the position to a percentage of screenSize; the expression reduces
                    // to position / size * 100, so for example height 400 and nextYFinal 100 give
                    // (1 - 300/400) * 100 = 25.
                    var yper = (1 - ((screenSize.ActualHeight - nextYFinal) / screenSize.ActualHeight)) * 100;
                    var xper = (1 - ((screenSize.ActualWidth - nextXFinal) / screenSize.ActualWidth)) * 100;

                    // Each grip moves two edges, and a move is accepted only if the edges stay
                    // ordered, for example right at or beyond LeftMask and bottom at or below
                    // TopMask; otherwise the settings keep their previous values.
                    switch (current.Name)
                    {          
                        case "BRGrip":
                            
                            if (xper >= vm.Settings.LeftMask && yper >= vm.Settings.TopMask)
                            {
                                vm.Settings.BottomMask =  yper;
                                vm.Settings.RightMask =   xper;
                            }
 
                            break;

                        case "TRGrip":

                            if (xper >= vm.Settings.LeftMask && yper <= vm.Settings.BottomMask)
                            {
                                vm.Settings.TopMask =     yper;
                                vm.Settings.RightMask =   xper;
                            }

                            break;

                        case "BLGrip":

                            if (xper <= vm.Settings.RightMask && yper >=  vm.Settings.TopMask)
                            {
                                vm.Settings.BottomMask =    yper;
                                vm.Settings.LeftMask =      xper;
                            }

                            break;

                        case "TLGrip":

                            if (xper <= vm.Settings.RightMask && yper <=  vm.Settings.BottomMask)
                            {
                                vm.Settings.TopMask =   yper;
                                vm.Settings.LeftMask =  xper;
                            }

                            break;

                    }
                }
                // Stored on every move, so the next delta is measured from this event rather than
                // from the press.
                current.X = nextX;
                current.Y = nextY;
            }
        }

        /// <summary>
        /// Records the pressed grip and its Name, which the move handler uses with FindName and to
        /// choose which edges to change; setting InputElement also clears IsDragging.
        /// </summary>
        private void Grip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            current.InputElement = (IInputElement)sender;

            Rectangle element = (Rectangle)sender;

            if (element == null) return;

            current.Name = element.Name;
        }        

        #region WorkSpaceContextualData
     
        /// <summary>
        /// CLR wrapper over the dependency property below; the getter casts the stored value to
        /// WorkspaceData.
        /// </summary>
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for WorkSpaceContextualData.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigMaskView), new FrameworkPropertyMetadata(null));
 
        #endregion

        #region Deconstructor

        /// <summary>
        /// Finalizers run off the UI thread, so DataContext is read and disposed on the control's
        /// dispatcher. A DataContext that is not ICinchDisposable is skipped.
        /// </summary>
        ~ConfigMaskView()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }

        #endregion 
    }
}
