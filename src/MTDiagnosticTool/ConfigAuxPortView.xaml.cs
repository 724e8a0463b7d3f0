/*
 * Code-behind for a WPF user control that Cinch finds by the view key in its attribute. It loads
 * its XAML and holds workspace data in a dependency property. Two preview-input handlers filter
 * typed text: one allows only 7 and 8, the other any digit.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Cinch;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace MTDiagnosticTool
{
    /// <summary>
    /// ConfigAuxPortView.xaml.cs
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigAuxPortView", typeof(ConfigAuxPortView))]
    public partial class ConfigAuxPortView : UserControl, IWorkSpaceAware
    {
        static ConfigAuxPortView()
        {
        }

        #region Constructor

        public ConfigAuxPortView()
        {
            InitializeComponent();
        }
        #endregion

        #region Destructor

        /// <summary>
        /// Finalizers run off the UI thread, and DataContext belongs to the Dispatcher, so disposal
        /// of a Cinch-disposable data context is queued there.
        /// </summary>
        ~ConfigAuxPortView()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }
        #endregion

        #region WorkSpaceContextualData - Method Overrides

        /// <summary>
        /// WorkSpaceContextualData Get/Set
        /// </summary>
        public WorkspaceData WorkSpaceContextualData
        {
            // The property is registered as object, so this cast throws on read if a
            // non-WorkspaceData value was stored.
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        /// <summary>
        /// WorkSpaceContextualData DependencyProperty
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigAuxPortView), new FrameworkPropertyMetadata((object)null));
        #endregion

        /// <summary>
        /// Input is kept only if every character is 7 or 8. For example, "7" passes, but "9" or
        /// "7x" is rejected by setting Handled.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        { 
            Regex regex = new Regex("[^7-8]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Setting Handled drops input with any non-digit. For example, "42" passes and "4-" is
        /// rejected. Empty text does not match, so it passes.
        /// </summary>
        void SizePreviewTextInput(object Sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
