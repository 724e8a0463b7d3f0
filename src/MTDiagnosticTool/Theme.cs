/*
 * Lists the XAML resource dictionaries compiled into a theme assembly by reading its generated
 * resource table, and builds one ResourceDictionary per entry. The property is a lazy iterator:
 * nothing is read until it is enumerated. Each enumeration reads the table again and loads fresh
 * dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace MTDiagnosticTool
{
    /// <summary>
    /// A theme assembly from the Themes folder: its compiled XAML resource dictionaries.
    /// </summary>
    public class Theme
    {
        private readonly Assembly assembly;

        public Theme(Assembly assembly)
        {
            this.assembly = assembly;
        }

        /// <summary>
        /// Every .xaml dictionary compiled into the assembly, loaded by its pack URI in name order.
        /// </summary>
        public IEnumerable<ResourceDictionary> ResourceDictionaries
        {
            get
            {
                string name = assembly.GetName().Name;
                var paths = new List<string>();
                // WPF stores compiled XAML as BAML in the resource named after the assembly plus
                // .g.resources; an assembly without that resource yields no dictionaries.
                using (Stream stream = assembly.GetManifestResourceStream(name + ".g.resources"))
                {
                    if (stream == null)
                    {
                        yield break;
                    }
                    using (var reader = new ResourceReader(stream))
                    {
                        foreach (DictionaryEntry entry in reader)
                        {
                            var path = (string)entry.Key;
                            if (path.EndsWith(".baml", true, CultureInfo.InvariantCulture))
                            {
                                // For example, themes/dark.baml becomes themes/dark.xaml, which is
                                // the path the pack URI needs.
                                paths.Add(path.Substring(0, path.Length - ".baml".Length) + ".xaml");
                            }
                        }
                    }
                }
                // All paths are gathered before the first yield, so the resource stream is already
                // closed when any dictionary loads.
                paths.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (string path in paths)
                {
                    var uri = new Uri(string.Format("pack://application:,,,/{0};component/{1}", name, path), UriKind.Absolute);
                    // Setting Source makes WPF load the dictionary from that pack URI.
                    yield return new ResourceDictionary() { Source = uri };
                }
            }
        }
    }
}
