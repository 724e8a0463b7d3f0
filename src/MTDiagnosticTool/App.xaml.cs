/*
 * Starts the WPF application as a single instance. Only the first process builds the App, merges
 * theme and style resource dictionaries, and shows a splash screen while the Cinch bootstrapper
 * runs. It then runs a topmost MainWindow until the application shuts down. Theme choice reads the
 * StartingTheme app setting twice: as a key into a fixed table that picks an accent colour, and as
 * a substring that picks a theme assembly loaded from the Themes folder beside the executable. A
 * missing setting, or theme assemblies none of whose file names contain it, ends in
 * ShutdownApplication. Later processes return from Main at once, and their arguments reach the
 * running instance through SignalExternalCommandLineArgs.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using Cinch;
using MTDiagnosticTool.Views;
using System.Windows.Media;
using MahApps.Metro.Controls;
using System.IO;
using System.Windows.Threading;
using Microsoft.Shell;
using NLog;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Identifier given to SingleInstance&lt;App&gt;.InitializeAsFirstInstance to decide
        /// whether this process is the first instance.
        /// </summary>
        private const string Unique = "TelreroDiagnosticToolV2";

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment, and since Main is written by
        /// hand here the attribute has to sit on it.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Check if multiple instances are running. Events will be raised on the already running instance.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                // Creating the App sets Application.Current, which ShutdownApplication and the
                // App.Current calls below rely on.
                var application = new App();

                // List of some of the themes from MahApps Metro
                Dictionary<string, string> themeList = new Dictionary<string, string>
                {
                    {"Themes.Telrero", "Green"},
                    {"Themes.Zenrolio", "Blue"},
                    {"Themes.Garratra", "Red"},
                    {"Themes.Ralvirix", "Red"}, 
                    {"Themes.NEC", "Purple"},
                    {"Themes.Lorvolin", "Cobalt"},
                    {"Themes.ObveVia", "Blue"},
                    {"Themes.L3", "Red"}
                };

                // These are merged after any theme assembly's dictionaries, in this order. The
                // accent dictionary and Application.xaml are appended later, so Application.xaml
                // ends up last. When merged dictionaries define the same key, WPF uses the one
                // added last.
                List<string> BaseUrls = new List<string>
                {
                    "pack://application:,,,/MahApps.Metro;component/Styles/Colors.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/Fonts.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/Controls.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/Controls.AnimatedSingleRowTabControl.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/Accents/BaseLight.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/FlatSlider.xaml",
                    "pack://application:,,,/MahApps.Metro;component/Styles/Clean/CleanWindow.xaml",
                    "pack://application:,,,/Resources/Colors.xaml",
                    "pack://application:,,,/Resources/TextBlock.xaml",
                    "pack://application:,,,/Resources/Icons.xaml",
                    "pack://application:,,,/Resources/ConfigurationWizard.xaml"
                };

                //Set first element of the list of theme as the default
                string defaultTheme = themeList.FirstOrDefault().Value;

                // Maps theme DLL file names to Theme objects built from the loaded assemblies.
                Dictionary<string, Theme> ThemeFileDictionary = new Dictionary<string, Theme>();

                // This is null when the setting is absent. ContainsKey then throws
                // ArgumentNullException, which the catch turns into an error message and shutdown.
                string startTheme = ConfigurationManager.AppSettings.Get("StartingTheme");
                try
                {
                    // A value not in themeList keeps the first entry's colour rather than failing.
                    // For example, a key whose value is "Cobalt" adds
                    // .../Styles/Accents/Cobalt.xaml.
                    if (themeList.ContainsKey(startTheme))
                        defaultTheme = themeList[startTheme];

                    string themeResource = string.Format("pack://application:,,,/MahApps.Metro;component/Styles/Accents/{0}.xaml", defaultTheme);
                    BaseUrls.Add(themeResource);
                }
                catch
                {
                    ShutdownApplication();
                    return;
                }

                var path = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Themes");
                
                // A missing Themes folder next to the executable counts as one with no theme
                // assemblies.
                var filesInDir = path.Exists ? path.GetFiles() : new FileInfo[0];
                foreach (var file in filesInDir)
                {
                    // The == comparison is ordinal and case-sensitive, so a file ending in ".DLL"
                    // is skipped.
                    if (file.Extension == ".dll")
                    {
                        // LoadFrom throws for a file that is not a loadable assembly, and nothing
                        // in Main catches it.
                        Assembly asm = Assembly.LoadFrom(file.FullName);
                        if (asm != null)
                        {
                            // Keys are file names such as "Themes.Telrero.dll". These are matched
                            // below by a substring check against StartingTheme.
                            ThemeFileDictionary.Add(file.Name, new Theme(asm));
                        }
                    }
                }
                

                BaseUrls.Add("pack://application:,,,/Resources/Application.xaml");

                //Clean all MergedDictionaries. This is also required because the designer injects a theme into App.xaml
                application.Resources.MergedDictionaries.Clear();

                // With no theme assemblies at all, the StartingTheme match is skipped and only the
                // pack URI dictionaries are merged.
                if (ThemeFileDictionary.Count > 0)
                {
                    // Takes the first entry, in Dictionary enumeration order, whose file name
                    // contains StartingTheme. With no match, FirstOrDefault yields a default pair
                    // whose Value is null.
                    var startkey = ThemeFileDictionary.Where(x => x.Key.Contains(startTheme)).FirstOrDefault().Value;
                    if (startkey == null)
                    {
                        ShutdownApplication();
                        return;
                    }
                    foreach (ResourceDictionary theme in startkey.ResourceDictionaries)
                    {
                        App.Current.Resources.MergedDictionaries.Add(theme);
                    }
                }

                // Each URI becomes its own merged dictionary added after the theme assembly's, so
                // its keys override the theme's.
                foreach (string url in BaseUrls)
                {
                    var s = new ResourceDictionary() { Source = new Uri(url, UriKind.RelativeOrAbsolute) };
                    App.Current.Resources.MergedDictionaries.Add(s);
                }

                PerformSoftwareUpdate();


                using (SplashScreen.Wpf.ISplashScreen splash = SplashScreen.Wpf.SplashScreenManager.CreateSplashScreen())
                {
                    // The first three messages are set back to back with no work between them.
                    splash.SetContentObject(typeof(SplashView));
                    splash.Message = "Starting application.";

                    splash.Message = "Loading Themes";
                    splash.Message = "Initializing Bootstrapper.";

                    var asms = new List<Assembly>();

                    //Get this assembly
                    asms.Add(typeof(App).Assembly);

                    // Only this assembly is handed to the Cinch bootstrapper.
                    CinchBootStrapper.Initialise(asms);

                    splash.Message = "Finding devices.";
                    // These pauses only hold each message on screen for a moment; nothing else
                    // runs between them.
                    System.Threading.Thread.Sleep(300);
                    
                    splash.Message = "Loading resources.";
                    System.Threading.Thread.Sleep(200);

                    splash.Message = "Ready.";
                }


                // Both handlers are attached after resources and the splash, so errors raised
                // earlier in Main are not seen by them. Each handler only logs at Debug level.
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                application.DispatcherUnhandledException += application.DispatcherUnhandledExceptionEventHandler;

                MainWindow window = new MainWindow() { Topmost = true };

                // Run blocks until the application shuts down; Cleanup runs only after that.
                application.Run(window);

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            logger.Debug("Gloabal error handler {0}", args.ExceptionObject);
        }

        /// <summary>
        /// e.Handled stays false, so after logging the exception still goes on to WPF's default
        /// handling.
        /// </summary>
        private void DispatcherUnhandledExceptionEventHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            logger.Debug("An unhandled exception occurred,", e.Exception);
        }

        /// <summary>
        /// Shows an error box, then shuts down with exit code 0. In Main each call is followed by a
        /// return, so no window is created.
        /// </summary>
        public static void ShutdownApplication() 
        {
            WPFMessageBoxService errmessageBoxService = new WPFMessageBoxService();
            errmessageBoxService.ShowError("Error - application will exit");
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Called for the running instance when another process starts, and from OnStartup with
        /// this process's own arguments. Returns false when there is no main window, and the cast
        /// throws if MainWindow is some other Window type.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // handle command line arguments of second instance
            MainWindow main = (MainWindow)MainWindow;
            return main != null && main.ProcessCommandLineArgs(args);
        }

        private bool ProcessCommandLineArgs(IEnumerable<string> args)
        {
            return SignalExternalCommandLineArgs(args.ToList());
        }

        /// <summary>
        /// Runs as Run starts, so the first instance's own arguments take the same path as those
        /// passed on by later instances.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ProcessCommandLineArgs(SingleInstance<App>.CommandLineArgs);
        }

        public static void PerformSoftwareUpdate()
        {
        }
    }
}
