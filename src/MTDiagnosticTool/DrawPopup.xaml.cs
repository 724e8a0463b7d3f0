namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for DrawPopup.xaml: draws the touches over the whole screen. While it is
    /// open its own DrawControl is the main window view model's DrawControl, so the touch
    /// handlers draw here; when it closes the main view's control is handed back, or the view model
    /// builds a new one (full-screen draw).
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("DrawPopup", typeof(DrawPopup))]
    public partial class DrawPopup : Window
    {
        public DrawPopup()
        {
            InitializeComponent();
            Loaded += DrawPopup_Loaded;
        }

        private void DrawPopup_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel vm = DataContext as MainWindowViewModel;
            if (vm == null)
            {
                return;
            }
            DrawControl drawControl = new DrawControl(vm)
            {
                ThicknessEnabled = vm.ThicknessEnabled,
                StylusEnabled = vm.StylusEnabled,
                DrawColorMode = vm.DrawColorMode,
                DrawMode = vm.DrawMode
            };
            LayoutRoot.Children.Add(drawControl);
            DrawControl previous = vm.DrawControl;
            vm.DrawControl = drawControl;

            // Closed as a dialog (View > Draw) the main view's control takes the touches again; the
            // full-screen draw has the view model build a new one instead.
            Closed += (s, args) =>
            {
                if (vm.DrawControl == drawControl)
                {
                    vm.DrawControl = previous;
                }
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
