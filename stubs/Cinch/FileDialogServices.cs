// Stand-in for Cinch's IOpenFileService and ISaveFileService: the standard Win32 file dialogs.
// The owner (every caller passes null) is typed object, so the interfaces load without WPF.
using System.Windows;
using Microsoft.Win32;

namespace Cinch
{
    public interface IOpenFileService
    {
        string FileName { get; set; }

        string Filter { get; set; }

        string InitialDirectory { get; set; }

        bool? ShowDialog(object owner);
    }

    public interface ISaveFileService
    {
        string FileName { get; set; }

        string Filter { get; set; }

        string InitialDirectory { get; set; }

        bool? ShowDialog(object owner);
    }

    public class WPFOpenFileService : IOpenFileService
    {
        public string FileName { get; set; }

        public string Filter { get; set; }

        public string InitialDirectory { get; set; }

        public bool? ShowDialog(object owner)
        {
            var dialog = new OpenFileDialog { FileName = FileName, Filter = Filter, InitialDirectory = InitialDirectory };
            bool? result = dialog.ShowDialog(owner as Window);
            FileName = dialog.FileName;
            return result;
        }
    }

    public class WPFSaveFileService : ISaveFileService
    {
        public string FileName { get; set; }

        public string Filter { get; set; }

        public string InitialDirectory { get; set; }

        public bool? ShowDialog(object owner)
        {
            var dialog = new SaveFileDialog { FileName = FileName, Filter = Filter, InitialDirectory = InitialDirectory, OverwritePrompt = true };
            bool? result = dialog.ShowDialog(owner as Window);
            FileName = dialog.FileName;
            return result;
        }
    }
}
