/*
 * Code-behind for a XAML wizard view, tagged with a lookup-key attribute under its own name. The
 * constructor loads the markup, workspace data arrives through a dependency property, and the
 * finalizer disposes any Cinch view model left in DataContext.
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
    [ViewnameToViewLookupKeyMetadata("ConfigWizardScreenRotationView", typeof(ConfigWizardScreenRotationView))]
    public partial class ConfigWizardScreenRotationView : UserControl, IWorkSpaceAware
    {
        Element current = new Element();
        #region Construction & Destruction
        public ConfigWizardScreenRotationView()
        {
            // Loads the XAML and wires named elements; it must run before they are touched.
            InitializeComponent();
        }

        ~ConfigWizardScreenRotationView()
        {
            // Finalizers run on the GC thread, so touching DataContext, a UI-thread dependency
            // property, is queued to the dispatcher, and disposal happens later.
            this.Dispatcher.InvokeAsync(()=> 
            {
                // DataContext may never have been set, or may not be ICinchDisposable; either is
                // skipped.
                if(this.DataContext != null)
                    (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }
        #endregion
        #region IWorkspaceAware Properties
        /// <summary>
        /// Registered as object, but the getter casts to WorkspaceData, so store only WorkspaceData
        /// or null.
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigWizardScreenRotationView), new FrameworkPropertyMetadata(null));
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        #endregion
    }
}
