/*
 * Checks the connected device's firmware revision against the VersionNumber in its XML
 * configuration file. When the setup has more than one sensor bar, it also checks each bar's
 * revision against SlaveVersionNumber. UpdateSetupConfiguration must be called before a run to
 * supply the sensor bars and set hasSlaves; otherwise the slave check is skipped. Unlike the
 * configuration test, a run finishes in a single call and ends with a "TestCompleteMessage"
 * whenever the file is found.
 */
using System;
using System.Collections.Generic;
using MEFedMVVM.ViewModelLocator;
using Cinch;
using Telrero.USBLib;
using System.Windows.Threading;
using System.Windows;
using System.Globalization;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace MTDiagnosticTool
{
    [ExportViewModel("TestVersionViewModel")]
    class TestVersionViewModel : ViewModelBase, ITest
    {        

        private static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.Id);
        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.SensorBars);
        private static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.Status);
        private static PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.IsChecked);
        private static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.Name);
        private static PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TestVersionViewModel>(x => x.Message);

        private TestStatus status;
        private string message;
        /// <summary>
        /// Both fields are written by UpdateSetupConfiguration and read by TestSlavesVersionNumber.
        /// </summary>
        public Configuration setupConfiguration;
        public bool hasSlaves;
        
        private bool isChecked = true;
        private string name = "Test";
        private int id = 1;
        private Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();

        [ImportingConstructor]
        public TestVersionViewModel(int id, TestState ts)
        {
            this.StartTestCommand = new SimpleCommand<object, object>(ExecuteStartTestCommand);
            this.Name = "Version Test";
            this.Id = id;
            this.State = ts;
            if (ts == TestState.Inactive)
                IsChecked = false;
        }

               
        public double ScreenWidth { get; set; }

        public double ScreenHeight { get; set; }

        public void UpdateSetupConfiguration(Configuration _setupConfiguration)
        {
            this.setupConfiguration = _setupConfiguration;

            // Needs a configuration whose sensor bar list has at least two entries. For example,
            // one bar gives hasSlaves false and three give true, while a null configuration or
            // null list gives false.
            if ((setupConfiguration != null) && (setupConfiguration.SensorBars != null) && (setupConfiguration.SensorBars.Count > 1))
            {
                hasSlaves = true;
            }
            else
            {
                hasSlaves = false;
            }
        }

        public SimpleCommand<object, object> StartTestCommand { get; set; }

        public TestState State { get; set; }

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        public Dictionary<int, SensorBarViewModel> SensorBars
        {
            get { return sensorBars; }
            set
            {
                sensorBars = value;
                NotifyPropertyChanged(sensorBarsChangeArgs);
            }
        }

        public TestStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged(statusChangeArgs);
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                NotifyPropertyChanged(isCheckedChangeArgs);
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyPropertyChanged(nameChangeArgs);
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                NotifyPropertyChanged(messageChangeArgs);
            }
        }


        /// <summary>
        /// Builds the expected values from the configuration file, then compares the main revision,
        /// and the slave revisions only if the main one matched.
        /// </summary>
        private void ExecuteStartTestCommand(object args)
        {
            // Check if device is plugged in
            if (TelreroUSB.Instance.IsConnected == false) return;

            // Kept as the fallback when CreateSettingsFromFile returns null.
            SettingsModel devicesettings = new SettingsModel();
            
            // Attempt to load XML configuration file
            string configFile = XMLConfigReader.Instance.GetConfigurationFile(TelreroUSB.Instance.MediaName.Trim(), TelreroUSB.Instance.MajorRevision, TelreroUSB.Instance.MinorRevision, "_config");
            // A null or empty path fails the test at once, before Status is ever set to Running.
            if (String.IsNullOrEmpty(configFile))
            {
                this.Status = TestStatus.Failed;
                this.Message = "Configuration file not found";
                Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                return;
            }
            // The expected revisions are the ones the configuration file names.
            devicesettings = XMLConfigReader.Instance.CreateSettingsFromFile(configFile) ?? devicesettings;

            // Set only after a configuration file is found.
            Status = TestStatus.Running;

            // Check the main version number
            if (double.Parse(TelreroUSB.Instance.RevisionNumber, CultureInfo.InvariantCulture) != devicesettings.VersionNumber)
            {
                // The device revision string, parsed with the invariant culture, must equal the
                // file's VersionNumber exactly.
                this.Status = TestStatus.Failed;
                // The format "0.00" always shows two decimals, so an expected 7.5 appears as "Rev
                // 7.50".
                this.Message = string.Format("Version number does not match Rev {0:0.00}", devicesettings.VersionNumber);
            }
            // Check the slave version number if any
            else if (!TestSlavesVersionNumber(devicesettings))
            {
                this.Status = TestStatus.Failed;
                this.Message = string.Format("Slave Version number does not match Rev {0:0.00}", devicesettings.SlaveVersionNumber);
            }
            else
            {
                this.Message = "Ok";
                this.Status = TestStatus.Passed;
            }
            // Sent once on every outcome of the comparison.
            Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
        }


        // Tests the version number of the slave devices
        private bool TestSlavesVersionNumber(SettingsModel devicesettings)
        {
            // If no slaves present, return true
            if (!hasSlaves)
            {
                // Also taken when UpdateSetupConfiguration was never called, because hasSlaves
                // then defaults to false.
                return true;
            }

            // If SlaveVersionNumber is not set, that means no slaves expected, return true
            if (devicesettings.SlaveVersionNumber == 0)
            {
                return true;
            }

            double slaveVersion = 0;
            // Every entry in SensorBars, including the first, must match SlaveVersionNumber.
            foreach (SensorBar eachSlaveSettings in this.setupConfiguration.SensorBars)
            {
                // Combines major and minor revision into one number. For example, major 7 and
                // minor 43 give 743, and dividing by 100.0 gives 7.43; minor 5 gives 7.05.
                slaveVersion = (eachSlaveSettings.MajorRevisionNumber * 100 + eachSlaveSettings.MinorRevisionNumber)/100.0;
                // if the slave's version doesnt match the required version number, fail the test and return
                if (slaveVersion != devicesettings.SlaveVersionNumber)
                {
                    // The first bar that does not match ends the check.
                    return false;
                }
            }            

            return true;
        }

      
    }
}
