using System.Windows;

namespace SplashScreen.Wpf
{
    /// <summary>
    /// The splash window: shows the content object and the status message of its
    /// SplashScreenWindowViewModel.
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
        }
    }
}
