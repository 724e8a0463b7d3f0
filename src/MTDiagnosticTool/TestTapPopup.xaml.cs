namespace MTDiagnosticTool
{
    using System.Windows;
    using System.Windows.Input;

    using Cinch;

    /// <summary>
    /// Interaction logic for TestTapPopup.xaml: the tap test's dots over the whole screen.
    /// A tap on a dot runs the dot's DotTapEventToVMFiredCommand, a tap beside them the test's
    /// TouchDownCommand.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("TestTapPopup", typeof(TestTapPopup))]
    public partial class TestTapPopup : Window
    {
        public TestTapPopup()
        {
            InitializeComponent();
        }

        private void Dot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Dot dot = ((FrameworkElement)sender).DataContext as Dot;
            if (dot != null)
            {
                dot.DotTapEventToVMFiredCommand.Execute(new EventToCommandArgs(sender, dot.DotTapEventToVMFiredCommand, null, e));
            }
        }

        private void Background_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TestTapViewModel vm = DataContext as TestTapViewModel;
            if (vm != null)
            {
                vm.TouchDownCommand.Execute(new EventToCommandArgs(sender, vm.TouchDownCommand, null, e));
            }
        }
    }
}
