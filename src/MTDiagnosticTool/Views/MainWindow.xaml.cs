using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.Controls;

namespace MTDiagnosticTool.Views
{
    /// <summary>
    /// The main window. Its DataContext is MainWindowViewModel, created by the view model locator.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the command line of a later launch: the running window is brought to the front.
        /// </summary>
        public bool ProcessCommandLineArgs(IList<string> args)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            return Activate();
        }
    }
}
