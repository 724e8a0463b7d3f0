// Stand-in for MahApps.Metro's MetroWindow: a plain Window with the members the program uses.
using System.Windows;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty TitlebarHeightProperty =
            DependencyProperty.Register("TitlebarHeight", typeof(int), typeof(MetroWindow), new PropertyMetadata(30));

        public MetroWindow()
        {
            MetroDialogOptions = new MetroDialogSettings();
        }

        /// <summary>
        /// Height of the title bar in device-independent pixels.
        /// </summary>
        public int TitlebarHeight
        {
            get { return (int)GetValue(TitlebarHeightProperty); }
            set { SetValue(TitlebarHeightProperty, value); }
        }

        /// <summary>
        /// The settings dialogs shown on this window use when they are given none.
        /// </summary>
        public MetroDialogSettings MetroDialogOptions { get; set; }
    }
}
