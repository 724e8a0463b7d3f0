/*
 * Reads the program's XML files into shared model objects. GetConfigurationFile picks the highest
 * firmware-revision folder under the media folder that is not above a given revision, and
 * CreateConfig uses it to load a sensor bar, camera and LED layout for the connected or named
 * device, adding the bars to a new Configuration and to the shared SetupConfiguration.
 * CreateConfigEx loads a layout from an explicit path into SetupConfigurationEx and checks its
 * sizes. CreateSettingsFromFile fills a SettingsModel from top-level elements through
 * LoadSettingsXmlNode, then lets ApplyProfileToSettings overlay one named profile using the same
 * element handling.
 */
using System.Collections.Generic;
using System;
using System.Configuration;
using NLog;

using Telrero.USBLib;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Windows;
using Configuration = Telrero.USBLib.Configuration;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Holds two layouts that outlive a single call: SetupConfiguration collects bars from
    /// CreateConfig calls, and SetupConfigurationEx is replaced by each CreateConfigEx call.
    /// </summary>
    public class XMLConfigReader
    {
        public XMLConfigReader()
        {

        }

        /// <summary>
        /// Backing field for Instance; stays null until Instance is first read.
        /// </summary>
        private static XMLConfigReader xmlConfigReader;
        public static XMLConfigReader Instance
        {
            get
            {
                // The first read builds the object and every later read returns that same one. The
                // public constructor still allows separate objects, each with its own
                // SetupConfiguration and SetupConfigurationEx.
                if (xmlConfigReader == null)
                {
                    xmlConfigReader = new XMLConfigReader();
                }

                return xmlConfigReader;
            }
        }

        /// <summary>
        /// CreateConfig appends every parsed bar here. Nothing in this class clears SensorBars, so
        /// bars from successive successful calls accumulate, while Product and RevisionNumber hold
        /// the values from the latest file read.
        /// </summary>
        Configuration setupConfiguration = new Configuration();
        public Configuration SetupConfiguration
        {
            get { return setupConfiguration; }
            set { setupConfiguration = value; }
        }

        /// <summary>
        /// CreateConfigEx swaps in a fresh Configuration before parsing, so after a failed call
        /// this holds a partly filled object rather than the previous layout.
        /// </summary>
        Configuration setupConfigurationEx = new Configuration();
        public Configuration SetupConfigurationEx
        {
            get { return setupConfigurationEx; }
            set { setupConfigurationEx = value; }
        }

        /// <summary>
        /// Maps a device name and firmware revision to a layout file path, or to an empty string
        /// when none applies. Each subfolder of the media folder must be named major.minor. The
        /// chosen folder is the highest one not above major.minor, and the file inside it is name
        /// plus config plus ".xml". Example: name "X", firmware 2.10, folders 1.00, 2.05 and 3.00
        /// give the path ending in 2.05\X_config.xml.
        /// </summary>
        public string GetConfigurationFile(string name, byte major, byte minor, string config = "_config")
        {
            // The version built here and those built from folder names have only major and minor
            // set, so comparisons use just those two parts.
            System.Version firmwareVersion = new System.Version(major, minor);
            // The MediaFolder app setting is combined with the directory of the running assembly,
            // so a relative name resolves beside the executable whatever the working directory.
            string mediaDir = ConfigurationManager.AppSettings.Get("MediaFolder");
            string mediaDirPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = System.IO.Path.Combine(mediaDirPath, mediaDir);

            List<System.Version> firmwareRevisions = new List<System.Version>();

            List<string> dirs = DirectoriesEx.GetDirectories(path, "*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string s in dirs)
            {
                string dir = System.IO.Path.GetFileName(s);
                string[] revs = dir.Split('.');

                // A single folder name that is not exactly two dot-separated parts, such as
                // "1.2.3" or "old", makes the whole lookup return empty, even if other folders
                // would match.
                if (revs.Length != 2)
                {
                    return string.Empty;
                }
                // Each part must parse as a byte (0 to 255). Anything else throws out of this
                // method, because this loop sits outside the try below. Folder names "1.5" and
                // "1.05" both become version 1.5.
                firmwareRevisions.Add(new System.Version(byte.Parse(revs[0]), byte.Parse(revs[1])));
            }

            try
            {
                List<System.Version> sortedRevisions;
                // FindLastIndex below returns the last index, in list order, whose version is at
                // or below the firmware. The sort uses major then minor, so with folders 1.20 and
                // 1.05 and firmware 1.30, 1.20 is chosen.
                sortedRevisions = firmwareRevisions.OrderBy(x => x).ToList();
                int index = sortedRevisions.FindLastIndex(delegate(System.Version d) { return  d <= firmwareVersion ; });            

                // FindLastIndex gives -1 when every folder is above the firmware or there are no
                // folders, and the result is then empty.
                if ((index >= 0) && (index < sortedRevisions.Count))
                {
                    // The folder name is rebuilt from the version with the minor part padded to
                    // two digits, so version 9.5 looks in folder "9.05".
                    string configpath = System.IO.Path.Combine(path, string.Format("{0}.{1:00}\\{2}{3}.xml", sortedRevisions[index].Major, sortedRevisions[index].Minor, name, config));
                    // Only the chosen folder is checked. If the file is missing there, lower
                    // folders are not tried.
                    if (System.IO.File.Exists(configpath))
                    {
                        return configpath;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds a layout for the connected device, or for the name and rev passed in. Returns
        /// null when no layout file is found or it fails to parse; the bars of a failed parse are
        /// not kept in SetupConfiguration.
        /// </summary>
        public Configuration CreateConfig(string name = null, string rev = null)
        {
            // Name and revision come from the USB device object first. Non-empty name and rev
            // arguments replace them below. Surrounding whitespace is trimmed from the reported
            // name before it becomes part of the file name.
            string uName = TelreroUSB.Instance.MediaName.Trim();
            int uMajorRev = TelreroUSB.Instance.MajorRevision;
            int uMinorRev = TelreroUSB.Instance.MinorRevision;
            // Fresh for each call and returned on success. The same bar objects also go into
            // SetupConfiguration.
            Configuration configuration = new Configuration();

            // A reported revision of 0.0 is treated as no revision: the FirmwareRevision app
            // setting supplies major and minor instead. Version.Parse throws for a missing or
            // malformed setting, and that exception leaves this method because it is outside the
            // try.
            if (uMajorRev == 0 && uMinorRev == 0)
            {
                uMajorRev = 9;
                uMinorRev = 50;
                System.Version fwVer = System.Version.Parse(ConfigurationManager.AppSettings.Get("FirmwareRevision"));
                if (fwVer != null)
                {
                    uMajorRev = fwVer.Major;
                    uMinorRev = fwVer.Minor;
                }
            }

            if (!string.IsNullOrEmpty(name))
            {
                uName = name;
            }

            // rev needs at least a major and a minor part. "2.10" gives major 2 and minor 10,
            // while a value like "2" throws out of the method.
            if (!string.IsNullOrEmpty(rev))
            {
                System.Version ver = System.Version.Parse(rev);
                if (ver != null)
                {
                    uMajorRev = ver.Major;
                    uMinorRev = ver.Minor;
                }
            }
            // The empty suffix makes the file simply name.xml. For example, "MT1" at revision 2.10
            // with a 2.05 folder resolves to the path ending in 2.05\MT1.xml. Each revision part
            // is cast to byte for the lookup.
            string configFile = Instance.GetConfigurationFile(uName, (byte)uMajorRev, (byte)uMinorRev, "");
            
            // When no folder or file matches, null is returned before any shared state is touched.
            if (string.IsNullOrEmpty(configFile))
            {
                return null;
            }

            // Comments are skipped, so every child node read below is an element.
            XmlReader xmlReader = XmlReader.Create(configFile, new XmlReaderSettings { IgnoreComments = true });
            XmlDocument myDocument = new XmlDocument();

            try
            {
                // Malformed XML throws here and also reaches the catch, giving null.
                myDocument.Load(xmlReader);

                XmlElement configNode = myDocument.DocumentElement;
                // GetAttribute yields an empty string when Revision or Type is missing. These
                // shared values are set before the bars are parsed and stay set even if the catch
                // below runs.
                SetupConfiguration.RevisionNumber = configNode.GetAttribute("Revision");
                configuration.RevisionNumber = configNode.GetAttribute("Revision");
                SetupConfiguration.Product = configNode.GetAttribute("Type");
                configuration.Product = configNode.GetAttribute("Type");
                // The expected structure is root, then bar elements, then camera elements, then
                // LED elements. A missing or malformed attribute throws, and the catch below drops
                // what was added so far.
                foreach (XmlNode barNode in configNode.ChildNodes)
                {
                    SensorBar sensorBar = new SensorBar();
                    // The bar Id is required. The bar Revision is optional and becomes an empty
                    // string when absent.
                    sensorBar.Id = Convert.ToInt32(barNode.Attributes["Id"].Value);
                    XmlAttribute xmlRevNumber = barNode.Attributes["Revision"];
                    if (xmlRevNumber != null)
                    {
                        sensorBar.RevisionNumber = xmlRevNumber.Value;
                    }
                    else
                    {
                        sensorBar.RevisionNumber = "";
                    }
                    // The same SensorBar object goes into both lists, so cameras added below
                    // appear through SetupConfiguration and through the returned configuration
                    // alike. The rollback in the catch relies on this shared membership.
                    SetupConfiguration.SensorBars.Add(sensorBar);
                    configuration.SensorBars.Add(sensorBar);
                    foreach (XmlNode cameraNode in barNode.ChildNodes)
                    {
                        // The camera is created with the count of its LED child nodes before those
                        // LEDs are added.
                        Camera camera = new Camera(Convert.ToInt32(cameraNode.Attributes["Id"].Value), cameraNode.ChildNodes.Count);
                        sensorBar.Cameras.Add(camera);
                        foreach (XmlNode ledNode in cameraNode.ChildNodes)
                        {
                            // Id, Value and Visible are required. A missing one gives a null
                            // attribute and throws. Visible must be "True" or "False", in any
                            // case. Every LED starts in the Neutral state.
                            Led led = new Led(Convert.ToInt32(ledNode.Attributes["Id"].Value),
                                             Convert.ToInt32(ledNode.Attributes["Value"].Value),
                                             Convert.ToBoolean(ledNode.Attributes["Visible"].Value),
                                             LEDVisibilityStatus.Neutral);
                            // Max and Min are optional. When absent, the Led keeps whatever its
                            // constructor set.
                            if (ledNode.Attributes["Max"] != null)
                            {
                                led.Max = Convert.ToInt32(ledNode.Attributes["Max"].Value);
                            }
                            if (ledNode.Attributes["Min"] != null)
                            {
                                led.Min = Convert.ToInt32(ledNode.Attributes["Min"].Value);
                            }
                            // LEDs are stored under their Id, parsed again from the same attribute
                            // used for the constructor.
                            camera.Leds.Add(Convert.ToInt32(ledNode.Attributes["Id"].Value), led);
                        }
                    }
                }
            }
            catch (Exception )
            {
                // Removes from the shared list each bar held in this call's list, so bars from
                // earlier calls stay. Product and RevisionNumber set above are not restored.
                SetupConfiguration.SensorBars.RemoveAll(bar => configuration.SensorBars.Contains(bar));
                return null;
            }
            finally
            {
                // The reader is closed on every path out of the try, both on success and on the
                // null return.
                xmlReader.Close();
            }

            // A root element with no children gives a configuration with no bars, not null.
            return configuration;
        }

        /// <summary>
        /// Loads a layout from an explicit file into SetupConfigurationEx and reports whether it is
        /// usable. It returns false when the file is missing, when any parse step throws, or when a
        /// required size is zero. Unlike CreateConfig, it also reads sizes from the root and
        /// derives MediaName from Type, and it touches neither SetupConfiguration nor the device.
        /// </summary>
        public bool CreateConfigEx(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
                return false;

            XmlReader xmlReader = XmlReader.Create(filePath, new XmlReaderSettings { IgnoreComments = true });
            XmlDocument myDocument = new XmlDocument();

            // Replaced before parsing, so even a failed call discards the previous layout. Readers
            // of SetupConfigurationEx afterwards see whatever was parsed up to the failure.
            setupConfigurationEx = new Configuration();

            try
            {
                myDocument.Load(xmlReader);
                XmlElement topElem = myDocument.DocumentElement;

                setupConfigurationEx.Product = topElem.GetAttribute("Type");
                setupConfigurationEx.RevisionNumber = topElem.GetAttribute("Revision");
                // Dashes are removed and at most the first 11 characters kept. For example,
                // "MT-ABCDEFGHIJK" becomes "MTABCDEFGHIJ".
                setupConfigurationEx.MediaName = new string(setupConfigurationEx.Product.Replace("-", "").Take(11).ToArray());
                // Any Type containing INTERKIT, matched case-sensitively, replaces the derived
                // name with the fixed "MTINTERKIT".
                if (setupConfigurationEx.Product.Contains("INTERKIT"))
                {
                    setupConfigurationEx.MediaName = "MTINTERKIT";
                }
                string attr;
                // Each size attribute is optional. An absent or empty one leaves the field at its
                // Configuration value, and a non-numeric one throws into the catch.
                attr = topElem.GetAttribute("Rows");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.Rows = Convert.ToInt32(attr);
                }
                attr = topElem.GetAttribute("Columns");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.Columns = Convert.ToInt32(attr);
                }
                attr = topElem.GetAttribute("VerticalLeds");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.VerticalLeds = Convert.ToInt32(attr);
                }
                attr = topElem.GetAttribute("HorizontalLeds");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.HorizontalLeds = Convert.ToInt32(attr);
                }
                attr = topElem.GetAttribute("CornerLeds");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.CornerLeds = Convert.ToInt32(attr);
                }
                attr = topElem.GetAttribute("CamerasPerSensorBar");
                if (!string.IsNullOrEmpty(attr))
                {
                    setupConfigurationEx.CamerasPerSensorBar = Convert.ToInt32(attr);
                }
                // Same bar, camera and LED structure as CreateConfig. As there, any parse error
                // here turns into a failed return.
                foreach (XmlNode barNode in topElem.ChildNodes)
                {
                    SensorBar sensorBar = new SensorBar();
                    sensorBar.Id = Convert.ToInt32(barNode.Attributes["Id"].Value);
                    XmlAttribute xmlRevNumber = barNode.Attributes["Revision"];
                    if (xmlRevNumber != null)
                    {
                        sensorBar.RevisionNumber = xmlRevNumber.Value;
                    }
                    else
                    {
                        sensorBar.RevisionNumber = "";
                    }
                    // Bars are added before their cameras are parsed, so after a failure the
                    // partial bar stays in SetupConfigurationEx.
                    setupConfigurationEx.SensorBars.Add(sensorBar);
                    foreach (XmlNode cameraNode in barNode.ChildNodes)
                    {
                        Camera camera = new Camera(Convert.ToInt32(cameraNode.Attributes["Id"].Value), cameraNode.ChildNodes.Count);
                        sensorBar.Cameras.Add(camera);
                        foreach (XmlNode ledNode in cameraNode.ChildNodes)
                        {
                            Led led = new Led(Convert.ToInt32(ledNode.Attributes["Id"].Value),
                                             Convert.ToInt32(ledNode.Attributes["Value"].Value),
                                             Convert.ToBoolean(ledNode.Attributes["Visible"].Value),
                                             LEDVisibilityStatus.Neutral);
                            if (ledNode.Attributes["Max"] != null)
                            {
                                led.Max = Convert.ToInt32(ledNode.Attributes["Max"].Value);
                            }
                            if (ledNode.Attributes["Min"] != null)
                            {
                                led.Min = Convert.ToInt32(ledNode.Attributes["Min"].Value);
                            }

                            camera.Leds.Add(Convert.ToInt32(ledNode.Attributes["Id"].Value), led);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, from malformed XML to a missing required attribute, becomes
                // false. Nothing already added is removed.
                return false;
            }
            finally
            {
                xmlReader.Close();
            }

            // This check runs only after a successful parse. Rows, Columns, VerticalLeds,
            // HorizontalLeds and CamerasPerSensorBar must all be non-zero, while CornerLeds may be
            // zero. For example, a file without a Columns attribute fails here if Configuration
            // starts Columns at 0.
            if (setupConfigurationEx.Rows == 0 || setupConfigurationEx.Columns == 0 || setupConfigurationEx.VerticalLeds == 0 || setupConfigurationEx.HorizontalLeds == 0 || setupConfigurationEx.CamerasPerSensorBar == 0)
                return false;
         
            return true;
        }

        /// <summary>
        /// Reads top-level settings, then overlays the profile named by
        /// SettingsModel.CurrentProfile, over the given settings or else over defaults. Returns
        /// null if the file is missing or any value fails to parse.
        /// </summary>
        public SettingsModel CreateSettingsFromFile(string configFile, SettingsModel dSettings = null)
        {
            // When settings are passed in, that same object is filled in place, so the caller's
            // object changes even if null is returned later.
            dSettings = dSettings ?? new SettingsModel();
            if (!File.Exists(configFile))
            {
                return null;
            }

            // Unlike the layout readers, this one does not ignore comments. LoadSettingsXmlNode
            // sends comment nodes, named "#comment", to its default case.
            XmlReader xmlReader = XmlReader.Create(configFile);
            XmlDocument myDocument = new XmlDocument();

            XmlNode profilesNode = null;

            try
            {
                myDocument.Load(xmlReader);

                XmlElement configNode = myDocument.DocumentElement;
                
                // Top-level values are applied first and the Profiles element, if any, is handed
                // back, so profile values written next override them.
                profilesNode = XMLConfigReader.Instance.LoadSettingsXmlNode(dSettings, configNode);
                
                if (profilesNode != null)
                {
                    // The bool result is not checked. ApplyProfileToSettings catches its own parse
                    // errors, so a bad value inside the profile still lets this method return the
                    // partly updated settings rather than null.
                    XMLConfigReader.Instance.ApplyProfileToSettings(dSettings, profilesNode, SettingsModel.CurrentProfile);
                }

                // Called last, once the top-level and profile values are both in place.
                dSettings.UpdateTransformScreen();
 
            }
            catch (Exception )
            {
                // Malformed XML or a bad top-level value ends here. Values read before the failure
                // remain in the settings object.
                return null;
            }
            finally
            {
                xmlReader.Close();
            }
            return dSettings;
        }

        /// <summary>
        /// Writes each child element of parent onto settings by element name and returns the last
        /// child named Profiles, or null. It is used for the root and for a single profile node, so
        /// a profile may carry any of the same elements. Unknown names, text and comment nodes are
        /// skipped, and a repeated element overwrites the earlier value in document order. A parse
        /// failure throws to the caller, leaving earlier values applied.
        /// </summary>
        public XmlNode LoadSettingsXmlNode(SettingsModel settings, XmlNode parent)
        {
            XmlNode profilesNode = null;

            foreach (XmlNode configElement in parent.ChildNodes)
            {
                switch (configElement.Name)
                {
                    // Boolean text must be True or False, in any case. Convert.ToBoolean throws
                    // otherwise.
                    case "UseLEDRangeValues":
                        {
                            settings.UseLEDRangeValues = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "VisibilityUsage":
                        {
                            // Text that is not a defined member name, including a numeric value or
                            // a name in a different case, sets File rather than throwing.
                            settings.VisibilityUsage = VisibilityUsage.File;//default value
                            if (Enum.IsDefined(typeof(VisibilityUsage), configElement.InnerText))
                            {
                                settings.VisibilityUsage = (VisibilityUsage)Enum.Parse(typeof(VisibilityUsage), configElement.InnerText);
                            }
                        }
                        break;
                    case "LEDOrientation":
                        {
                            // Same fallback as VisibilityUsage, here to Clockwise.
                            settings.LEDOrientation = LEDOrientation.Clockwise; //default value
                            if (Enum.IsDefined(typeof(LEDOrientation), configElement.InnerText))
                            {
                                settings.LEDOrientation = (LEDOrientation)Enum.Parse(typeof(LEDOrientation), configElement.InnerText);
                            }
                        }
                        break;
                    case "CompilerOptions":
                        {
                            // The integer is cast straight to the enum, so a number with no named
                            // member is still stored.
                            settings.CompilerOptions = (CompilerState)Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "UsbBootDelay":
                        {
                            // Integer settings parse with Convert.ToInt32, which uses the current
                            // culture and throws on decimal text such as 1.5.
                            settings.UsbBootDelay = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "NewTouchDelay":
                        {
                            settings.NewTouchDelay = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "SeparationThreshold":
                        {
                            settings.SeparationThreshold = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "MaximumShadow":
                        {
                            settings.MaximumShadow = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "MinimumShadow":
                        {
                            settings.MinimumShadow = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "FilterSize":
                        {
                            settings.FilterSize = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "CalibrationPeriod":
                        {
                            settings.CalibrationPeriod = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "RecoverySpeed":
                        {
                            settings.RecoverySpeed = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "FilterDepth":
                        {
                            settings.FilterDepth = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "VersionNumber":
                        {
                            // Decimal values use the invariant culture, so 1.5 must be written
                            // with a dot whatever the machine's locale.
                            settings.VersionNumber = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "Slaves":
                        {
                            // For Slaves the version comes from the element's VersionNumber
                            // attribute, not from its text. A missing or empty attribute leaves
                            // SlaveVersionNumber unchanged.
                            XmlAttribute versionAttribute = configElement.Attributes["VersionNumber"];
                            if (versionAttribute != null)
                            {
                                string sSlaveVersion = versionAttribute.Value;
                                if (!string.IsNullOrEmpty(sSlaveVersion))
                                {
                                    settings.SlaveVersionNumber = double.Parse(sSlaveVersion, System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        break;
                    case "LedThresholdMax":
                        {
                            settings.LedThresholdMax = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "LedThresholdMin":
                        {
                            settings.LedThresholdMin = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "LedThresholdMaxCap":
                        {
                            settings.LedThresholdMaxCap = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "LedThresholdMinCap":
                        {
                            settings.LedThresholdMinCap = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "TestTimeout":
                        {
                            settings.TestTimeout = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusMaxArea":
                        {
                            settings.StylusMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusMinArea":
                        {
                            settings.StylusMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "EraserMaxArea":
                        {
                            settings.EraserMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "EraserMinArea":
                        {
                            settings.EraserMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusUpThreshold":
                        {
                            // Byte settings accept 0 to 255. A larger or negative value throws an
                            // OverflowException.
                            settings.StylusUpThreshold = Convert.ToByte(configElement.InnerText);
                        }
                        break;
                    case "HoverThreshold":
                        {
                            settings.HoverThreshold = Convert.ToByte(configElement.InnerText);
                        }
                        break;
                    case "IRFrequency":
                        {
                            // IRFrequency is unsigned, so a negative value throws.
                            settings.IRFrequency = Convert.ToUInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusShadowMaxArea":
                        {
                            settings.StylusShadowMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusShadowMinArea":
                        {
                            settings.StylusShadowMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "EraserShadowMaxArea":
                        {
                            settings.EraserShadowMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "EraserShadowMinArea":
                        {
                            settings.EraserShadowMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "StylusPalmRejectionRadius":
                        {
                            settings.StylusPalmRejectionRadius = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "TouchRejectMaxArea":
                        {
                            settings.TouchRejectMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "TouchRejectMinArea":
                        {
                            settings.TouchRejectMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "TouchRejectEnable":
                        {
                            settings.TouchRejectEnable = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "ActiveModeBrightness":
                        {
                            // For these mode settings the element names and property names differ:
                            // ActiveMode maps to AM and IdleMode maps to IM.
                            settings.AMBrightness = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "ActiveModeFrameTime":
                        {
                            settings.AMFrameTime = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "IdleModeIdleTime":
                        {
                            settings.IMIdleTime = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "IdleModeBrightness":
                        {
                            settings.IMBrightness = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "IdleModeFrameTime":
                        {
                            settings.IMFrameTime = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "TouchConfidence":
                        {
                            settings.TouchConfidence = Convert.ToByte(configElement.InnerText);
                        }
                        break;
                    case "TopMask":
                        {
                            settings.TopMask = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "BottomMask":
                        {
                            settings.BottomMask = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "LeftMask":
                        {
                            settings.LeftMask = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RightMask":
                        {
                            settings.RightMask = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "StylusEnabled":
                        {
                            settings.StylusEnabled = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "EraserEnabled":
                        {
                            settings.EraserEnabled = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "WaterRejectMode":
                        {
                            settings.WaterRejectMode = (WaterRejectMode)Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "WaterRejectAmount":
                        {
                            settings.WaterRejectAmount = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "WaterShadowMaxArea":
                        {
                            settings.WaterShadowMaxArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "WaterShadowMinArea":
                        {
                            settings.WaterShadowMinArea = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "RegionEnabled1":
                        {
                            // Region settings are indexed by region number minus one, and each
                            // mask array is ordered top, bottom, left, right. For example,
                            // RegionMaskLeft3 writes RegionMask3[2].
                            settings.RegionEnabled[0] = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "RegionMaskTop1":
                        {
                            settings.RegionMask1[0] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskBottom1":
                        {
                            settings.RegionMask1[1] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskLeft1":
                        {
                            settings.RegionMask1[2] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskRight1":
                        {
                            settings.RegionMask1[3] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionEnabled2":
                        {
                            settings.RegionEnabled[1] = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "RegionMaskTop2":
                        {
                            settings.RegionMask2[0] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskBottom2":
                        {
                            settings.RegionMask2[1] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskLeft2":
                        {
                            settings.RegionMask2[2] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskRight2":
                        {
                            settings.RegionMask2[3] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionEnabled3":
                        {
                            settings.RegionEnabled[2] = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "RegionMaskTop3":
                        {
                            settings.RegionMask3[0] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskBottom3":
                        {
                            settings.RegionMask3[1] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskLeft3":
                        {
                            settings.RegionMask3[2] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskRight3":
                        {
                            settings.RegionMask3[3] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionEnabled4":
                        {
                            settings.RegionEnabled[3] = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "RegionMaskTop4":
                        {
                            settings.RegionMask4[0] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskBottom4":
                        {
                            settings.RegionMask4[1] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskLeft4":
                        {
                            settings.RegionMask4[2] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "RegionMaskRight4":
                        {
                            settings.RegionMask4[3] = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchWindowsEnableData":
                        {
                            // These four cases break inside their braces, which has the same
                            // effect as the break placed after the block in the other cases.
                            settings.TouchWindowsEnableData = Convert.ToBoolean(configElement.InnerText);
                            break;
                        }
                    case "TouchWindowsEnablePipe":
                        {
                            settings.TouchWindowsEnablePipe = Convert.ToBoolean(configElement.InnerText);
                            break;
                        }
                    case "TouchTelreroEnableData":
                        {
                            settings.TouchTelreroEnableData = Convert.ToBoolean(configElement.InnerText);
                            break;
                        }
                    case "TouchTelreroEnablePipe":
                        {
                            settings.TouchTelreroEnablePipe = Convert.ToBoolean(configElement.InnerText);
                            break;
                        }
                    case "MouseEnableData":
                        {
                            settings.MouseEnableData = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "MouseEnablePipe":
                        {
                            settings.MouseEnablePipe = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "MouseRightClickEnable":
                        {
                            settings.MouseRightClickEnable = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "MouseRightClickSensitivity":
                        {
                            settings.MouseRightClickSensitivity = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "MouseDeadBand":
                        {
                            settings.MouseDeadBand = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "MouseMode":
                        {
                            // Unlike VisibilityUsage and LEDOrientation, MouseMode has no
                            // fallback, so an unknown name throws. Enum.Parse also accepts a
                            // numeric string and stores it even when no member has that value.
                            settings.MouseMode = (MouseMode)Enum.Parse(typeof(MouseMode), configElement.InnerText);
                        }
                        break;
                    case "MouseMoveTrackMode":
                        {
                            settings.MouseMoveTrackMode = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "SelectedTouchTransformMode":
                        {
                            settings.SelectedTouchTransformMode = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "TouchMacTransformEnable":
                        {
                            settings.TouchMacTransformEnable = Convert.ToBoolean(configElement.InnerText);
                        }
                        break;
                    case "ScreenRotation":
                        {
                            // Parsed like MouseMode, so an unknown rotation name throws.
                            settings.ScreenRotation = (ScreenOrientation)Enum.Parse(typeof(ScreenOrientation), configElement.InnerText);
                        }
                        break;
                    case "TouchTransformM11":
                        {
                            // The nine TouchTransform elements fill M11 through M33 as floats,
                            // parsed with the invariant culture.
                            settings.M11 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM12":
                        {
                            settings.M12 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM13":
                        {
                            settings.M13 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM21":
                        {
                            settings.M21 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM22":
                        {
                            settings.M22 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM23":
                        {
                            settings.M23 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM31":
                        {
                            settings.M31 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM32":
                        {
                            settings.M32 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchTransformM33":
                        {
                            settings.M33 = float.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchPositionGainX":
                        {
                            settings.TouchPositionGainX = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchPositionGainY":
                        {
                            settings.TouchPositionGainY = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchPositionOffsetX":
                        {
                            settings.TouchPositionOffsetX = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "TouchPositionOffsetY":
                        {
                            settings.TouchPositionOffsetY = double.Parse(configElement.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "ScreenWidth":
                        {
                            settings.ScreenWidth = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "ScreenHeight":
                        {
                            settings.ScreenHeight = Convert.ToInt32(configElement.InnerText);
                        }
                        break;
                    case "Profiles":
                        {
                            // Not applied here. The node is returned so that the caller can apply
                            // one profile after the top-level values. A second Profiles element
                            // replaces the first.
                            profilesNode = configElement;
                        }
                        break;
                    default:
                        break;

                }
            }

            // Null when parent has no Profiles child, which is also the case for a profile node
            // without a nested Profiles element.
            return profilesNode; 
        }

        /// <summary>
        /// Finds the first child of profilesNode whose Name attribute equals profileSel exactly,
        /// case included, and applies its elements through LoadSettingsXmlNode. Returns false when
        /// profilesNode has no children or a value in the chosen profile fails to parse. Otherwise
        /// it returns true, even when no profile matches and nothing changes. The child's element
        /// name does not matter, and profilesNode must not be null.
        /// </summary>
        public bool ApplyProfileToSettings(SettingsModel settings, XmlNode profilesNode, string profileSel)
        {
            if (!profilesNode.HasChildNodes)
            {
                return false;
            }            

            try
            {
                foreach (XmlNode profile in profilesNode.ChildNodes)
                {
                    // The switch has only a default case, so every child, whatever its name, goes
                    // through the same check.
                    switch (profile.Name)
                    {
                        default:
                            {
                                // A comment has no attributes and is passed over.
                                XmlAttribute profileName = profile.Attributes?["Name"];
                                if (profileName != null)
                                {
                                    if (profileName.Value == profileSel)
                                    {
                                        // Only the first match is applied, and later profiles with
                                        // the same name are not read. A nested Profiles element
                                        // inside it is returned by LoadSettingsXmlNode and ignored
                                        // here.
                                        LoadSettingsXmlNode(settings, profile);                                        
                                        return true;
                                    }
                                }
                            }
                            break;
                    }
                }

            }
            catch (Exception )
            {
                // Values from the profile that were applied before the failing element stay in
                // settings.
                return false;
            }
            // Reached when no child matched. A null profileSel never equals an attribute value, so
            // it also ends here with true.
            return true;
        }

    }
}
