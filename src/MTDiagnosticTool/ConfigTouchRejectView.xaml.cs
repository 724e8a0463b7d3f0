/*
 * Code-behind for a workspace view that is registered under its view name for lookup. It exposes
 * the workspace's contextual data as a dependency property, and when the control is finalized it
 * disposes its view model on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;


namespace MTDiagnosticTool
{
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigTouchRejectView", typeof(ConfigTouchRejectView))]
    public partial class ConfigTouchRejectView : UserControl, IWorkSpaceAware
    {
        #region Constructor
        public ConfigTouchRejectView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The finalizer runs on the finalizer thread, so disposal is queued on the control's
        /// dispatcher; a DataContext that is not an ICinchDisposable is left alone.
        /// </summary>
        ~ConfigTouchRejectView()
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
        /// Registered as Object with a null default, but the getter casts the stored value to
        /// WorkspaceData.
        /// </summary>
        public static readonly System.Windows.DependencyProperty WorkSpaceContextualDataProperty =
          System.Windows.DependencyProperty.Register("WorkSpaceContextualData", typeof(Object), typeof(ConfigTouchRejectView), 
         new System.Windows.FrameworkPropertyMetadata(null));
        #endregion
       
    }

}
