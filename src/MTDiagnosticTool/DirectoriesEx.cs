using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Directory listing as a list, for XMLConfigReader's version-folder search.
    /// </summary>
    public static class DirectoriesEx
    {
        public static List<string> GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption).ToList();
        }
    }
}
