using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cinch;


namespace MTDiagnosticTool
{
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigShadowView", typeof(ConfigShadowView))]
    public partial class ConfigShadowView : UserControl, IWorkSpaceAware
    {
        #region Constructor
        public ConfigShadowView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Finalizers run on the finalizer thread, so disposing the view model is queued on this
        /// control's dispatcher.
        /// </summary>
        ~ConfigShadowView()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }
        #endregion

        #region IWorkspaceAware Members
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        /// <summary>
        /// Backing store for WorkSpaceContextualData, which stays null until the workspace
        /// framework sets it.
        /// </summary>
        public static readonly System.Windows.DependencyProperty WorkSpaceContextualDataProperty =
          System.Windows.DependencyProperty.Register("WorkSpaceContextualData", typeof(Object), typeof(ConfigShadowView), 
         new System.Windows.FrameworkPropertyMetadata(null));

        #endregion

        #region RangeSlider		
        #region Central Thumb DragCompleted

        /// <summary>
        /// Occurs when this thumb is released and has completed a drag operation.
        /// Difference: Instead of auto resizing range by chaning values, prevent user from moving out of range.
        /// </summary>
        /// <param name="sender">This object.</param>
        /// <param name="e">The event data.</param>
        private void OnCentralThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Enforce a floor of 20 on the upper value once a central drag ends. Values of 20 or
            // more are left as they are, so 15 becomes 20 and 35 stays 35.
            if (rangeSlider.UpperValue < 20)
            {
                rangeSlider.UpperValue = 20;
            }
            
        }
        #endregion
        #region Central Thumb DragDelta
        /// <summary>
        /// Occurs when the user moves the thumb of a central track.
        /// </summary>
        /// <param name="sender">This object.</param>
        /// <param name="e">The event data.</param>
        private void OnCentralThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
        }
        #endregion
        #region Central DragStarted
        private void OnCentralThumbDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
        }
        #endregion
        #region Lower Thumb DragCompleted

        /// <summary>
        /// Releasing the lower thumb applies no limit.
        /// </summary>
        private void OnLowerThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
        }


        #endregion
        #region Upper thumb drag Completed

        private void OnUpperThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Same floor of 20 as after a central drag, applied when only the upper thumb is
            // released.
            if (rangeSlider.UpperValue < 20)
            {
                rangeSlider.UpperValue = 20;
            }
          
        }
        #endregion
        #endregion

       
    }
}
