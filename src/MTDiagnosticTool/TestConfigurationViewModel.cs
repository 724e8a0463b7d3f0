/*
 * Checks a connected touch device's stored settings against the expected values in an XML
 * configuration file, which is chosen by the device's media name and revision, and reports Passed
 * or Failed over the Cinch Mediator. A run takes two passes through StartTestCommand. The first
 * call, with a null argument, sets Status to Running and broadcasts "RequestResetMessage". When
 * "RequestResetCompleteMessage" later arrives with a SettingsModel, the sink runs the same command
 * again with those settings, and only then are they compared. Each element in the file is compared
 * only when the device revision is high enough to have that setting, and every finished run sends
 * "TestCompleteMessage" with this instance as the ITest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MEFedMVVM.ViewModelLocator;
using Cinch;
using Telrero.USBLib;
using System.Windows.Threading;
using System.Windows;
using System.Xml;
using System.Globalization;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Exported to MEFedMVVM under the name "TestConfigurationViewModel", which is the key a view
    /// uses to locate it.
    /// </summary>
    [ExportViewModel("TestConfigurationViewModel")]
    class TestConfigurationViewModel : ViewModelBase, ITest
    {

        /// <summary>
        /// One cached PropertyChangedEventArgs per notifying property. Each is built once per type
        /// from a lambda, so the name always matches the property and setters do not allocate new
        /// arguments on every change.
        /// </summary>
        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.SensorBars);
        private static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.Id);
        private static PropertyChangedEventArgs statusChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.Status);
        private static PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.IsChecked);
        private static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.Name);
        private static PropertyChangedEventArgs messageChangeArgs = ObservableHelper.CreateArgs<TestConfigurationViewModel>(x => x.Message);

        private TestStatus status;
        private string message;
        /// <summary>
        /// Tests start selected unless the constructor receives TestState.Inactive.
        /// </summary>
        private bool isChecked = true;
        private string name = "Test";
        /// <summary>
        /// Starts as an empty dictionary rather than null, so a binding that reads SensorBars
        /// before anything is assigned sees an empty collection.
        /// </summary>
        private Dictionary<int, SensorBarViewModel> sensorBars = new Dictionary<int, SensorBarViewModel>();
        /// <summary>
        /// Placeholder id, always overwritten by the constructor.
        /// </summary>
        private int id = 2;


        /// <summary>
        /// MEF calls this constructor with the test id and its initial state. A test starts checked
        /// unless it is created Inactive.
        /// </summary>
        [ImportingConstructor]
        public TestConfigurationViewModel(int id, TestState ts)
        {
            this.StartTestCommand = new SimpleCommand<object, object>(ExecuteStartTestCommand);
            this.Name = "Configuration Settings Test";
            this.Id = id;
            this.State = ts;
            if (ts == TestState.Inactive)
                IsChecked = false;

            // This handler is the only path in this class that calls the command with device
            // settings. Without it, a run started with a null argument would stay in Running and
            // never compare anything.
            Mediator.Instance.RegisterHandler<SettingsModel>("RequestResetCompleteMessage", RequestResetCompleteMessageSink);
        }
               

        /// <summary>
        /// Takes either null, which starts a run, or a SettingsModel holding the device's current
        /// values, which triggers the comparison.
        /// </summary>
        public SimpleCommand<object, object> StartTestCommand { get; set; }

        public double ScreenWidth { get; set; }   
        public double ScreenHeight { get; set; }

        /// <summary>
        /// Stored as given; the only use of the state here is the Inactive check in the
        /// constructor.
        /// </summary>
        public TestState State { get; set; }

        /// <summary>
        /// Like every setter in this class, it raises PropertyChanged even when the new value
        /// equals the old one.
        /// </summary>
        public Dictionary<int, SensorBarViewModel> SensorBars
        {
            get { return sensorBars; }
            set
            {
                sensorBars = value;
                NotifyPropertyChanged(sensorBarsChangeArgs);
            }
        }

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }      
        
        /// <summary>
        /// The reset sink reads this value to decide whether a reset completion belongs to a run in
        /// progress. It must therefore be Running between the two passes and must not be changed by
        /// anything else during that time.
        /// </summary>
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

        /// <summary>
        /// Holds "Ok", a failure description, or the text of a caught exception.
        /// </summary>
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
        /// First pass (args null): marks the test Running, requests a reset, and returns. Second
        /// pass (args is a SettingsModel): reads the XML file element by element, parses each value
        /// into filesettings, and compares it with the matching device value. It then publishes
        /// exactly one result, unless it returned before loading the file.
        /// </summary>
        private void ExecuteStartTestCommand(object args)
        {
            // Starts true, and any single mismatch clears it. Most mismatches do not stop the
            // loop, so every remaining element is still parsed and checked.
            bool isOk = true;
            // First filled by the TryParse in the connection guard, then parsed again once device
            // settings are present.
            double rev = 0;
                       
            // Check if device is plugged in
            if ((TelreroUSB.Instance.IsConnected == false) && (double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out rev) == false)) return;

            // Set before the null check so that, after the reset round trip, the sink sees Running
            // and runs the command again. The second pass sets it to Running again, which has no
            // further effect.
            Status = TestStatus.Running;

            // Check if device settings passed in from another main test
            if (args == null)
            {
                Mediator.Instance.NotifyColleagues("RequestResetMessage", true);    // Dont test yet because default values could change before we check them
                // Nothing is compared on this pass; the comparison happens when the sink calls
                // back with settings.
                return;
            }
            

            // An argument that is neither null nor a SettingsModel returns here. Status stays
            // Running and no completion message is sent.
            var devicesettings = args as SettingsModel;
            if (devicesettings == null) return;
                        
            
            // Parsed with the invariant culture, so a revision string of "7.43" reads as 7.43
            // whatever the PC's locale.
            rev = double.Parse(TelreroUSB.Instance.RevisionNumber, CultureInfo.InvariantCulture);

            // Create read access flags

            bool isGreaterThanEqual7 = false;
            // These flags gate which elements are compared. For example, revision 7.42 sets the 7,
            // 4.01, 4.2, above-6 and 7.41 flags, but not 7.43, 7.51 or 10.33. Stylus shadow areas
            // are therefore checked, while palm rejection radius, water rejection and the stylus
            // up and hover thresholds are skipped.
            if (rev >= 7.0) isGreaterThanEqual7 = true;

            bool isGreaterThanEqual4_01 = false;
            // Gates compiler options, touch rejection and the idle and active mode settings.
            if (rev >= 4.01) isGreaterThanEqual4_01 = true;

            bool isGreaterThanEqual4_2 = false;
            // Gates the four mask values and TouchConfidence.
            if (rev >= 4.2) isGreaterThanEqual4_2 = true;

            bool isGreaterThan6 = false;
            // This one is strictly greater than 6.0, so rev 6.0 itself skips the Windows, Telrero
            // and mouse pipe settings.
            if (rev > 6.0) isGreaterThan6 = true;

            bool isGreaterThanEqual7_41 = false;
            bool isGreaterThanEqual7_43 = false;
            // Nested because 7.43 is at least 7.41, so the 7.43 flag can only be true when the
            // 7.41 flag is.
            if (rev >= 7.41)
            {
                isGreaterThanEqual7_41 = true;
                if (rev >= 7.43) isGreaterThanEqual7_43 = true;
            }

            bool isGreaterThanEqual7_51 = false;
            // Gates the four water rejection settings.
            if (rev >= 7.51) isGreaterThanEqual7_51 = true;

            bool isGreaterThanEqual10_33 = false;
            // Gates StylusUpThreshold and HoverThreshold.
            if (rev >= 10.33) isGreaterThanEqual10_33 = true;           

            // Attempt to load XML configuration file
            string configFile = XMLConfigReader.Instance.GetConfigurationFile(TelreroUSB.Instance.MediaName.Trim(), TelreroUSB.Instance.MajorRevision, TelreroUSB.Instance.MinorRevision, "_config");
            // A null or empty path means no file matched this device. The test fails straight away
            // and names the file it expected, which is the media name followed by "_config.xml".
            if (String.IsNullOrEmpty(configFile))
            {
                this.Message = "Could not find " + TelreroUSB.Instance.MediaName + "_config.xml";
                this.Status = TestStatus.Failed;
                Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                return;
            }

            // Holds only values parsed from the file, and only for elements whose revision gate
            // passed. It serves just as the left side of each comparison.
            SettingsModel filesettings = new SettingsModel();

            // Created before the try block; the finally block closes it on every later path,
            // including the early return on a compiler options mismatch.
            XmlReader reader = XmlReader.Create(configFile);
            XmlDocument doc = new XmlDocument();

            try
            {
                // A missing or malformed file throws here and is reported through the catch block
                // as a failed test carrying the exception message.
                doc.Load(reader);

                // Get root node
                XmlElement root = doc.DocumentElement;

                // Only direct children of the root are visited. Names are matched
                // case-sensitively, and unrecognised elements, comments and whitespace nodes fall
                // through the switch. A setting absent from the file is never checked, and an
                // element that appears twice is compared twice.
                foreach (XmlNode node in root.ChildNodes)
                {
                    switch (node.Name)
                    {
                        // Mask values are parsed as doubles with the invariant culture and
                        // compared with exact inequality, so a file value of "0.5" matches only a
                        // device value of exactly 0.5.
                        case "RightMask":
                            if (isGreaterThanEqual4_2)
                            {
                                filesettings.RightMask = double.Parse((node as XmlElement).InnerText, CultureInfo.InvariantCulture);
                                if (filesettings.RightMask != devicesettings.RightMask) isOk = false;
                            }
                            break;
                        case "LeftMask":
                            if (isGreaterThanEqual4_2)
                            {
                                filesettings.LeftMask = double.Parse((node as XmlElement).InnerText, CultureInfo.InvariantCulture);
                                if (filesettings.LeftMask != devicesettings.LeftMask) isOk = false;
                            }
                            break;
                        case "BottomMask":
                            if (isGreaterThanEqual4_2)
                            {
                                filesettings.BottomMask = double.Parse((node as XmlElement).InnerText, CultureInfo.InvariantCulture);
                                if (filesettings.BottomMask != devicesettings.BottomMask) isOk = false;
                            }
                            break;
                        case "TopMask":
                            if (isGreaterThanEqual4_2)
                            {
                                filesettings.TopMask = double.Parse((node as XmlElement).InnerText, CultureInfo.InvariantCulture);
                                if (filesettings.TopMask != devicesettings.TopMask) isOk = false;
                            }
                            break;
                        case "TouchConfidence":
                            if (isGreaterThanEqual4_2)
                            {
                                // Convert.ToByte accepts 0 to 255. A file value such as "300"
                                // throws OverflowException, which the catch block turns into a
                                // failed test.
                                filesettings.TouchConfidence = Convert.ToByte((node as XmlElement).InnerText);
                                if (filesettings.TouchConfidence != devicesettings.TouchConfidence) isOk = false;
                            }
                            break;
                        case "StylusMaxArea":
                            if (isGreaterThanEqual7)
                            {
                                // Convert.ToInt32 on a string uses the current culture.
                                // Non-numeric text throws FormatException, which is reported as a
                                // failed test.
                                filesettings.StylusMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.StylusMaxArea != devicesettings.StylusMaxArea) isOk = false;
                            }
                            break;
                        case "StylusMinArea":
                            if (isGreaterThanEqual7)
                            {
                                filesettings.StylusMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.StylusMinArea != devicesettings.StylusMinArea) isOk = false;
                            }
                            break;
                        case "EraserMaxArea":
                            if (isGreaterThanEqual7)
                            {
                                filesettings.EraserMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.EraserMaxArea != devicesettings.EraserMaxArea) isOk = false;
                            }
                            break;
                        case "EraserMinArea":
                            if (isGreaterThanEqual7)
                            {
                                filesettings.EraserMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.EraserMinArea != devicesettings.EraserMinArea) isOk = false;
                            }
                            break;
                        case "StylusEnabled":
                            if (isGreaterThanEqual7)
                            {
                                // Convert.ToBoolean accepts "True" or "False" in any letter case,
                                // but "1" or "yes" throws FormatException.
                                filesettings.StylusEnabled = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.StylusEnabled != devicesettings.StylusEnabled) isOk = false;
                            }
                            break;
                        case "EraserEnabled":
                            if (isGreaterThanEqual7)
                            {
                                filesettings.EraserEnabled = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.EraserEnabled != devicesettings.EraserEnabled) isOk = false;
                            }
                            break;
                        case "StylusShadowMaxArea":
                            // The four shadow area settings need revision 7.41 or later.
                            if (isGreaterThanEqual7_41)
                            {
                                filesettings.StylusShadowMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.StylusShadowMaxArea != devicesettings.StylusShadowMaxArea) isOk = false;
                            }
                            break;
                        case "StylusShadowMinArea":
                            if (isGreaterThanEqual7_41)
                            {
                                filesettings.StylusShadowMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.StylusShadowMinArea != devicesettings.StylusShadowMinArea) isOk = false;
                            }
                            break;
                        case "EraserShadowMaxArea":
                            if (isGreaterThanEqual7_41)
                            {
                                filesettings.EraserShadowMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.EraserShadowMaxArea != devicesettings.EraserShadowMaxArea) isOk = false;
                            }
                            break;
                        case "EraserShadowMinArea":
                            if (isGreaterThanEqual7_41)
                            {
                                filesettings.EraserShadowMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.EraserShadowMinArea != devicesettings.EraserShadowMinArea) isOk = false;
                            }
                            break;
                        case "StylusPalmRejectionRadius":
                            // Needs revision 7.43 or later.
                            if (isGreaterThanEqual7_43)
                            {
                                filesettings.StylusPalmRejectionRadius = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.StylusPalmRejectionRadius != devicesettings.StylusPalmRejectionRadius) isOk = false;
                            }
                            break;
                        case "CompilerOptions":
                            if (isGreaterThanEqual4_01)
                            {
                                // The integer from the file is cast straight to CompilerState, so
                                // any number is accepted, even one the enum does not name.
                                filesettings.CompilerOptions = (CompilerState)Convert.ToInt32((node as XmlElement).InnerText);
                                // Unlike the other settings, a mismatch here ends the run at once.
                                // It reports the device's value in the message, and no later
                                // elements are checked.
                                if (filesettings.CompilerOptions != devicesettings.CompilerOptions)
                                {
                                    isOk = false;
                                    Status = TestStatus.Failed;
                                    Message = string.Format("Compiler options are not set correctly {0}", devicesettings.CompilerOptions);
                                    Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                                    // Returning from inside the try block still runs the finally
                                    // block, so the reader is closed.
                                    return;
                                }
                            }
                            break;
                        
                        // UsbBootDelay through FilterDepth have no revision gate and are compared
                        // on every device revision.
                        case "UsbBootDelay":
                                filesettings.UsbBootDelay = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.UsbBootDelay != devicesettings.UsbBootDelay) isOk = false;
                            break;
                        case "NewTouchDelay":
                                filesettings.NewTouchDelay = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.NewTouchDelay != devicesettings.NewTouchDelay) isOk = false;
                            break;
                        case "SeparationThreshold":
                                filesettings.SeparationThreshold = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.SeparationThreshold != devicesettings.SeparationThreshold) isOk = false;
                            break;
                        case "MaximumShadow":
                                filesettings.MaximumShadow = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.MaximumShadow != devicesettings.MaximumShadow) isOk = false;
                            break;
                        case "MinimumShadow":
                                filesettings.MinimumShadow = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.MinimumShadow != devicesettings.MinimumShadow) isOk = false;
                            break;
                        case "FilterSize":
                                filesettings.FilterSize = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.FilterSize != devicesettings.FilterSize) isOk = false;
                            break;
                        case "CalibrationPeriod":
                                filesettings.CalibrationPeriod = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.CalibrationPeriod != devicesettings.CalibrationPeriod) isOk = false;
                            break;
                        case "RecoverySpeed":
                                filesettings.RecoverySpeed = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.RecoverySpeed != devicesettings.RecoverySpeed) isOk = false;
                            break;
                        case "FilterDepth":
                                filesettings.FilterDepth = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.FilterDepth != devicesettings.FilterDepth) isOk = false;
                            break;
                        case "TouchRejectEnable":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.TouchRejectEnable = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.TouchRejectEnable != devicesettings.TouchRejectEnable) isOk = false;
                            }
                            break;
                        case "TouchRejectMinArea":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.TouchRejectMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.TouchRejectMinArea != devicesettings.TouchRejectMinArea) isOk = false;
                            }
                            break;
                        case "TouchRejectMaxArea":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.TouchRejectMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.TouchRejectMaxArea != devicesettings.TouchRejectMaxArea) isOk = false;
                            }
                            break;
                        // The file's IdleMode and ActiveMode element names map to the IM and AM
                        // properties of SettingsModel.
                        case "IdleModeFrameTime":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.IMFrameTime = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.IMFrameTime != devicesettings.IMFrameTime) isOk = false;
                            }
                            break;
                        case "IdleModeBrightness":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.IMBrightness = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.IMBrightness != devicesettings.IMBrightness) isOk = false;
                            }
                            break;
                        case "IdleModeIdleTime":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.IMIdleTime = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.IMIdleTime != devicesettings.IMIdleTime) isOk = false;
                            }
                            break;
                        case "ActiveModeFrameTime":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.AMFrameTime = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.AMFrameTime != devicesettings.AMFrameTime) isOk = false;
                            }
                            break;
                        case "ActiveModeBrightness":
                            if (isGreaterThanEqual4_01)
                            {
                                filesettings.AMBrightness = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.AMBrightness != devicesettings.AMBrightness) isOk = false;
                            }
                            break;
                        case "TouchWindowsEnableData":
                            // Strictly above 6.0, so revision 6.0 itself skips this and all other
                            // above-6 settings.
                            if (isGreaterThan6)
                            {
                                filesettings.TouchWindowsEnableData = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.TouchWindowsEnableData != devicesettings.TouchWindowsEnableData) isOk = false;
                            }
                            break;
                        case "TouchWindowsEnablePipe":
							if (isGreaterThan6)
							{
								filesettings.TouchWindowsEnablePipe = Convert.ToBoolean((node as XmlElement).InnerText);
								if (filesettings.TouchWindowsEnablePipe != devicesettings.TouchWindowsEnablePipe) isOk = false;
							}
                            break;
                        case "TouchTelreroEnableData":
                            if (isGreaterThan6)
                            {
                                filesettings.TouchTelreroEnableData = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.TouchTelreroEnableData != devicesettings.TouchTelreroEnableData) isOk = false;
                            }
                            break;
                        case "TouchTelreroEnablePipe":
							if (isGreaterThan6)
							{
								filesettings.TouchTelreroEnablePipe = Convert.ToBoolean((node as XmlElement).InnerText);
								if (filesettings.TouchTelreroEnablePipe != devicesettings.TouchTelreroEnablePipe) isOk = false;
							}
                            break;
						case "StylusUpThreshold":
							if (isGreaterThanEqual10_33)
							{
								// Parsed as a byte, so the same 0 to 255 range and overflow
								// behaviour apply as for TouchConfidence.
								filesettings.StylusUpThreshold = Convert.ToByte((node as XmlElement).InnerText);
								if (filesettings.StylusUpThreshold != devicesettings.StylusUpThreshold) isOk = false;
							}
							break;
						case "HoverThreshold":
							if (isGreaterThanEqual10_33)
							{
								filesettings.HoverThreshold = Convert.ToByte((node as XmlElement).InnerText);
								if (filesettings.HoverThreshold != devicesettings.HoverThreshold) isOk = false;
							}
							break;
                        case "IRFrequency":
							// The only gate written inline rather than as a flag; it needs
							// revision 9.94 or later.
							if (rev >= 9.94)
							{
								// Convert.ToUInt32 rejects negative numbers with
								// OverflowException, which ends the run as a failure.
								filesettings.IRFrequency = Convert.ToUInt32((node as XmlElement).InnerText);
								if (filesettings.IRFrequency != devicesettings.IRFrequency) isOk = false;
							}
                            break;
                        case "MouseEnableData":
                            if (isGreaterThan6)
                            {
                                filesettings.MouseEnableData = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.MouseEnableData != devicesettings.MouseEnableData) isOk = false;
                            }
                            break;
                        case "MouseEnablePipe":
							if (isGreaterThan6)
							{ 
								filesettings.MouseEnablePipe = Convert.ToBoolean((node as XmlElement).InnerText);
								if (filesettings.MouseEnablePipe != devicesettings.MouseEnablePipe) isOk = false;
							}
                            break;
                        case "MouseRightClickEnable":
                            if (isGreaterThan6)
                            {
                                filesettings.MouseRightClickEnable = Convert.ToBoolean((node as XmlElement).InnerText);
                                if (filesettings.MouseRightClickEnable != devicesettings.MouseRightClickEnable) isOk = false;
                            }
                            break;
                        case "MouseRightClickSensitivity":
                            if (isGreaterThan6)
                            {
                                // The value parsed from the file is stored in
                                // MouseRightClickSensitivity, and the comparison uses the device
                                // byte derived from it, MouseRightClickSensitivityEx, on both models.
                                filesettings.MouseRightClickSensitivity = double.Parse((node as XmlElement).InnerText, CultureInfo.InvariantCulture);
                                if (filesettings.MouseRightClickSensitivityEx != devicesettings.MouseRightClickSensitivityEx) isOk = false;
                            }
                            break;
                        case "MouseDeadBand":
                            if (isGreaterThan6)
                            {
                                filesettings.MouseDeadBand = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.MouseDeadBand != devicesettings.MouseDeadBand) isOk = false;
                            }
                            break;
                        case "MouseMode":
                            if (isGreaterThan6)
                            {
                                // Enum.Parse accepts a member name, matched case-sensitively, or a
                                // numeric string. An unknown name throws ArgumentException, which
                                // is caught and reported.
                                filesettings.MouseMode = (MouseMode)Enum.Parse(typeof(MouseMode), (node as XmlElement).InnerText);
                                if (filesettings.MouseMode != devicesettings.MouseMode) isOk = false;
                            }
                            break;
						case "MouseMoveTrackMode":
							if (isGreaterThan6)
							{
								filesettings.MouseMoveTrackMode = Convert.ToBoolean((node as XmlElement).InnerText);
								if (filesettings.MouseMoveTrackMode != devicesettings.MouseMoveTrackMode) isOk = false;
							}
							break;
                        case "WaterRejectMode":
                            if (isGreaterThanEqual7_51)
                            {
                                // The file value is parsed as an Int32, cast to byte, and then
                                // cast to WaterRejectMode.
                                filesettings.WaterRejectMode = (WaterRejectMode)(byte)(Convert.ToInt32((node as XmlElement).InnerText));
                                if (filesettings.WaterRejectMode != devicesettings.WaterRejectMode) isOk = false;
                            }
                            break;
                        case "WaterRejectAmount":
                            if (isGreaterThanEqual7_51)
                            {
                                filesettings.WaterRejectAmount = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.WaterRejectAmount != devicesettings.WaterRejectAmount) isOk = false;
                            }
                            break;
                        case "WaterShadowMinArea":
                            if (isGreaterThanEqual7_51)
                            {
                                filesettings.WaterShadowMinArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.WaterShadowMinArea != devicesettings.WaterShadowMinArea) isOk = false;
                            }
                            break;
                        case "WaterShadowMaxArea":
                            if (isGreaterThanEqual7_51)
                            {
                                filesettings.WaterShadowMaxArea = Convert.ToInt32((node as XmlElement).InnerText);
                                if (filesettings.WaterShadowMaxArea != devicesettings.WaterShadowMaxArea) isOk = false;
                            }
                            break;
                    }

                }

                // Passes only if no compared element differed; elements skipped by a revision gate
                // do not count against the result.
                if (isOk)
                {
                    this.Message = "Ok";
                    this.Status = TestStatus.Passed;
                    Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                }
                else if (args == null)
                {
					// Check if device settings passed in from another main test
					Mediator.Instance.NotifyColleagues("RequestResetMessage", true);	// Dont test yet because default values could change before we check them
                }
                else
                {
                    // The message does not say which parameter differed; only a compiler options
                    // mismatch names its value.
                    this.Message = "Configuration parameter warning!";
                    this.Status = TestStatus.Failed;
                    Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
                }

            }
            catch (Exception ex)
            {
                // Any load, parse or conversion exception in the loop fails the whole test, with
                // the exception text as the message, and still sends the completion message.
                this.Status = TestStatus.Failed;
                this.Message = ex.Message;
                Mediator.Instance.NotifyColleagues<ITest>("TestCompleteMessage", this);
            }
            finally
            {
                // Runs after success, failure, an exception, or the early return on compiler
                // options.
                reader.Close();
            }

        }

		/// <summary>
		/// Receives the device settings after a reset. It re-runs the command only while Status is
		/// Running, so a reset completion that arrives while this test is idle, passed or failed is
		/// ignored.
		/// </summary>
		[MediatorMessageSink("RequestResetCompleteMessage")]
		private void RequestResetCompleteMessageSink(SettingsModel settings)
		{
			if (Status == TestStatus.Running)
			{
				// Passing the settings as the argument takes the command past the null branch and
				// into the file comparison.
				StartTestCommand.Execute(settings);
			}
		}       
    }
}
