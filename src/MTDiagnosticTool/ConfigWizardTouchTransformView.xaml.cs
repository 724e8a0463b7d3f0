/*
 * Code-behind for the touch-transform wizard view, registered under its own name by the lookup-key
 * attribute. Construction loads the XAML, IWorkSpaceAware data is held in a dependency property,
 * and finalization hands view-model disposal to the dispatcher.
 */
using System.Windows.Controls;
using System.Windows;
using Cinch;
using WinInterop = System.Windows.Interop;
using NLog;
using System.Windows.Threading;
using System.Diagnostics.Contracts;
using Telrero.USBLib;
using MTDiagnosticTool;


namespace MTDiagnosticTool
{
    [ViewnameToViewLookupKeyMetadata("ConfigWizardTouchTransformView", typeof(ConfigWizardTouchTransformView))]
    public partial class ConfigWizardTouchTransformView : UserControl, IWorkSpaceAware
    {
        Element current = new Element();
        #region Construction & Destruction
        public ConfigWizardTouchTransformView()
        {
            // Builds the element tree from the XAML; named elements are null until this returns.
            InitializeComponent();
        }

        ~ConfigWizardTouchTransformView()
        {
            // This runs on the finalizer thread, where DataContext cannot be read directly, so the
            // check and Dispose are posted to the UI dispatcher.
            this.Dispatcher.InvokeAsync(()=> 
            {
                // Skips disposal when no view model was attached or the DataContext is not
                // ICinchDisposable.
                if(this.DataContext != null)
                    (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }
        #endregion
        #region IWorkspaceAware Properties
        /// <summary>
        /// The default is null; any stored value must be a WorkspaceData, or the getter's cast
        /// throws.
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigWizardTouchTransformView), new FrameworkPropertyMetadata(null));
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        #endregion
    }
}
