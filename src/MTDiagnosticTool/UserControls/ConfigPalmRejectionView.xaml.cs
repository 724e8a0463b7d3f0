/*
 * Code-behind for the palm-rejection view that loads its XAML, exposes workspace data through a
 * dependency property for IWorkSpaceAware, and disposes the view model when the control is
 * finalized.
 */
using System.Windows.Controls;
using System.Windows;
using Cinch;

namespace MTDiagnosticTool.UserControls
{
    /// <summary>
    /// Interaction logic for ConfigPalmRejectionView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigPalmRejectionView", typeof(ConfigPalmRejectionView))]
    public partial class ConfigPalmRejectionView : UserControl, IWorkSpaceAware
    {
        /// <summary>
        /// Registered with type object and a null default, so the typed wrapper below only casts,
        /// and any value set must be a WorkspaceData or null.
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigPalmRejectionView),
                                        new FrameworkPropertyMetadata(null));

        public ConfigPalmRejectionView()
        {
            InitializeComponent();
        }
        ~ConfigPalmRejectionView()
        {
            // Dispatched because the finalizer thread cannot read DataContext.
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }

        #region IWorkSpaceAware Members

        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        #endregion
    }
}
