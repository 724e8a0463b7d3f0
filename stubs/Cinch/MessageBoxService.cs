// Stand-in for Cinch's IMessageBoxService and WPFMessageBoxService: message boxes through WPF's
// MessageBox.
using System.Windows;

namespace Cinch
{
    public enum CustomDialogIcons
    {
        None,
        Information,
        Question,
        Exclamation,
        Stop,
        Warning
    }

    public enum CustomDialogResults
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public interface IMessageBoxService
    {
        void ShowError(string message);

        void ShowInformation(string message);

        CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon);
    }

    public class WPFMessageBoxService : IMessageBoxService
    {
        public void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowInformation(string message)
        {
            MessageBox.Show(message, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon)
        {
            MessageBoxResult result = MessageBox.Show(message, "Please confirm", MessageBoxButton.YesNo, GetImage(icon));
            return result == MessageBoxResult.Yes ? CustomDialogResults.Yes : CustomDialogResults.No;
        }

        private static MessageBoxImage GetImage(CustomDialogIcons icon)
        {
            switch (icon)
            {
                case CustomDialogIcons.Information:
                    return MessageBoxImage.Information;
                case CustomDialogIcons.Question:
                    return MessageBoxImage.Question;
                case CustomDialogIcons.Exclamation:
                    return MessageBoxImage.Exclamation;
                case CustomDialogIcons.Stop:
                    return MessageBoxImage.Stop;
                case CustomDialogIcons.Warning:
                    return MessageBoxImage.Warning;
                default:
                    return MessageBoxImage.None;
            }
        }
    }
}
