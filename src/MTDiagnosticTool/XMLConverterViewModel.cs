/*
 * Converts a CSV of LED readings into an indented XML document through a MEF-exported view model
 * with two Cinch commands. The open command lets the user pick a CSV, stores its full path in
 * FileName, and points both dialogs at its folder. It may also derive SaveFileName from the device
 * type in the first column. The save command needs FileName set first: it asks for an output path,
 * reads the CSV again, and groups rows by sensor bar, camera and LED id into an XMLDevice tree. It
 * then writes that tree element by element with XmlTextWriter. Reading and parsing errors are
 * shown in a message box, and no file is written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using Cinch;
using System.Reflection;
using System.ComponentModel.Composition;
using System.Windows.Threading;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Windows;
using MEFedMVVM.ViewModelLocator;
using System.Xml;
using System.Linq;

namespace MTDiagnosticTool
{
    [ExportViewModel("XMLConverterViewModel")]
    class XMLConverterViewModel : ViewModelBase
    {
        /// <summary>
        /// All four services come from the importing constructor. Each command does nothing when
        /// its file service is null.
        /// </summary>
        IMessageBoxService messageBoxService = null;
        IUIVisualizerService uiVisualizerService = null;
        IOpenFileService openFileService = null;
        ISaveFileService saveFileService = null;

        #region Constructor

        [ImportingConstructor]
        public XMLConverterViewModel(
            IUIVisualizerService uiVisualizerService,
            IMessageBoxService messageBoxService,
            ISaveFileService saveFileService,
            IOpenFileService openFileService)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;
            this.openFileService = openFileService;
            this.saveFileService = saveFileService;

            // Each command forwards its parameter to a private handler, which ignores it.
            OpenFileCommand = new SimpleCommand<Object, Object>(ExecuteOpenFileCommand);
            SaveFileCommand = new SimpleCommand<Object, Object>(ExecuteSaveFileCommand);
        }

        #endregion


        #region Commands
        public SimpleCommand<object, object> OpenFileCommand { get; set; }
        public SimpleCommand<object, object> SaveFileCommand { get; set; }
        #endregion

        #region Public Properties
        /// <summary>
        /// Built once from the property expression so the setter raises PropertyChanged without
        /// creating a new args object each time.
        /// </summary>
        private static readonly PropertyChangedEventArgs fileChangeArgs = ObservableHelper.CreateArgs<XMLConverterViewModel>(x => x.FileName);
        private string fileName;
        public string FileName
        {
            get
            {
                return fileName;
            }

            set
            {
                fileName = value;
                base.NotifyPropertyChanged(XMLConverterViewModel.fileChangeArgs);
            }
        }
        /// <summary>
        /// Null until a save or an open succeeds; until then the save dialog starts in the
        /// executable's folder.
        /// </summary>
        private string lastSaveFileDirectory = null;

        private static readonly PropertyChangedEventArgs saveFileChangeArgs = ObservableHelper.CreateArgs<XMLConverterViewModel>(x => x.SaveFileName);
        /// <summary>
        /// The default output name is replaced by a shortened device type on open, and by the full
        /// chosen path after each save.
        /// </summary>
        private string saveFileName = "SDW_output.xml";
        public string SaveFileName
        {
            get
            {
                return saveFileName;
            }

            set
            {
                saveFileName = value;
                base.NotifyPropertyChanged(XMLConverterViewModel.saveFileChangeArgs);
            }
        }
        private string lastOpenFileDirectory = null;

        #endregion

        #region Methods
        /// <summary>
        /// Does not reuse anything parsed by the open command; the CSV named by FileName is read
        /// again here.
        /// </summary>
        private void ExecuteSaveFileCommand(object args)
        {

            if (saveFileService != null)
            {
                if (String.IsNullOrEmpty(this.FileName))
                {
                    messageBoxService.ShowError("CSV Input File is NOT selected!");
                    return;
                }

                string strCommandDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (String.IsNullOrEmpty(this.lastSaveFileDirectory))
                {
                    saveFileService.InitialDirectory = strCommandDir;
                }
                else
                {
                    saveFileService.InitialDirectory = this.lastSaveFileDirectory;
                }

                saveFileService.Filter = "XML Files (*.xml)|*.xml";
                // SaveFileName ends in ".xml" by default and after a previous save.
                saveFileService.FileName = this.SaveFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? this.SaveFileName : this.SaveFileName + ".xml";
                // Only an explicit OK continues; cancelling leaves SaveFileName and the last
                // directory as they were.
                bool? result = saveFileService.ShowDialog(null);

                if (result == true)
                {
                    FileInfo fi = new FileInfo(saveFileService.FileName);
                    this.lastSaveFileDirectory = fi.DirectoryName;
                    // From here on SaveFileName is a full path, so the next save dialog opens with
                    // it preset.
                    this.SaveFileName = saveFileService.FileName;

                    string line;
                    XMLDevice xd = new XMLDevice();
                    List<string[]> rows = new List<string[]>();
                    StreamReader file = null;
                    XmlTextWriter writer;

                    try
                    {
                        file = new StreamReader(this.FileName);
                        while ((line = file.ReadLine()) != null)
                        {
                            // Lines are split on bare commas with no quoting, so a field holding a
                            // comma shifts every column after it.
                            string[] items = line.Trim().Split(',');
                            rows.Add(items);
                        }

                        // Expected columns are type, sensor bar id, camera id, LED id, visible,
                        // value, then optional min and max. A row with fewer than six fields,
                        // including a blank line, throws IndexOutOfRangeException, which the catch
                        // shows as an error.
                        foreach (string[] items in rows)
                        {
                            // Every row overwrites Type, so the last row's type is the one
                            // written.
                            xd.Type = items[0];
                            XMLSensorBar xsb = new XMLSensorBar();
                            xsb.Id = Convert.ToInt32(items[1]);
                            // Rows with the same sensor bar id share one stored XMLSensorBar, and
                            // the new object is dropped; cameras work the same way below. For
                            // example, rows with ids 0,2,5 and 0,2,6 give one sensor bar 0 with
                            // one camera 2 holding LEDs 5 and 6.
                            if (xd.sensorBars.ContainsKey(xsb.Id))
                            {
                                xsb = xd.sensorBars[xsb.Id];
                            }
                            else
                            {
                                xd.sensorBars.Add(xsb.Id, xsb);
                            }

                            XMLCamera xc = new XMLCamera();
                            xc.Id = Convert.ToInt32(items[2]);
                            if (xsb.cameras.ContainsKey(xc.Id))
                            {
                                xc = xsb.cameras[xc.Id];
                            }
                            else
                            {
                                xsb.cameras.Add(xc.Id, xc);
                            }

                            XMLLed xl = new XMLLed();
                            xl.Id = Convert.ToInt32(items[3]);
                            // Convert.ToBoolean accepts "True" or "False" in any letter case; a
                            // value such as "1" throws FormatException.
                            xl.Visibility = Convert.ToBoolean(items[4]);
                            xl.Value = Convert.ToInt32(items[5]);
                            // Min and max are read only when a row has at least eight fields; a
                            // row of exactly seven ignores its seventh field.
                            if (items.Count() > 7)
                            {
                                xl.Min = Convert.ToInt32(items[6]);
                                xl.Max = Convert.ToInt32(items[7]);
                            }

                            // For a repeated LED id under the same camera, the first row's values
                            // are kept and the later row's are discarded.
                            if (xc.leds.ContainsKey(xl.Id))
                            {
                                xl = xc.leds[xl.Id];
                            }
                            else
                            {
                                xc.leds.Add(xl.Id, xl);
                            }
                        }

                        // UTF8Encoding(false) writes no byte order mark. The writer creates or
                        // overwrites the target file only once the whole CSV has been read, so a
                        // failed parse leaves no file behind.
                        writer = new XmlTextWriter(this.SaveFileName, new UTF8Encoding(false));
                    }
                    catch (Exception ex)
                    {
                        messageBoxService.ShowError(ex.Message);
                        return;
                    }
                    finally
                    {
                        // The reader is closed on both paths; on failure the catch has already
                        // returned before any writing starts.
                        if (file != null)
                        {
                            file.Close();
                        }
                    }

                    // Reached only when the whole CSV parsed and the writer was created.
                    writer.Formatting = System.Xml.Formatting.Indented;

                    writer.WriteStartDocument();

                    // The root Device element carries the urn:mtdiagnostic_app namespace along
                    // with Type and SN; SN is never assigned in this method.
                    writer.WriteStartElement("Device", "urn:mtdiagnostic_app");
                    writer.WriteAttributeString("Type", xd.Type);
                    writer.WriteAttributeString("SN", xd.SN);

                    // SensorBar, Camera and Led elements nest in that order, in Dictionary
                    // enumeration order, each carrying its Id attribute.
                    foreach (var xsb in xd.sensorBars)
                    {
                        writer.WriteStartElement("SensorBar");
                        writer.WriteAttributeString("Id", String.Format("{0}", xsb.Value.Id));

                        foreach (var xc in xsb.Value.cameras)
                        {
                            writer.WriteStartElement("Camera");
                            writer.WriteAttributeString("Id", String.Format("{0}", xc.Value.Id));

                            foreach (var xl in xc.Value.leds)
                            {
                                writer.WriteStartElement("Led");
                                writer.WriteAttributeString("Id", String.Format("{0}", xl.Value.Id));
                                // String.Format renders the bool as True or False.
                                writer.WriteAttributeString("Visible", String.Format("{0}", xl.Value.Visibility));
                                writer.WriteAttributeString("Value", String.Format("{0}", xl.Value.Value));
                                // Min and Max attributes appear only for LEDs whose row supplied
                                // them.
                                if (xl.Value.Min.HasValue)
                                {
                                    writer.WriteAttributeString("Min", String.Format("{0}", xl.Value.Min.Value));
                                }
                                if (xl.Value.Max.HasValue)
                                {
                                    writer.WriteAttributeString("Max", String.Format("{0}", xl.Value.Max.Value));
                                }
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    // Closing the writer flushes pending output and releases the target file.
                    writer.Close();

                    messageBoxService.ShowInformation("Save Complete");
                }
            }
        }

        /// <summary>
        /// Reads the chosen CSV only to look at its first column; the save command parses the rest.
        /// </summary>
        private void ExecuteOpenFileCommand(object args)
        {
            if (openFileService != null)
            {
                StreamReader file = null;
                try
                {
                    string strCommandDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (String.IsNullOrEmpty(this.lastOpenFileDirectory))
                    {
                        openFileService.InitialDirectory = strCommandDir;
                    }
                    else
                    {
                        openFileService.InitialDirectory = this.lastOpenFileDirectory;
                    }

                    // Clears any name left over from an earlier dialog.
                    openFileService.FileName = "";
                    openFileService.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    bool? result = openFileService.ShowDialog(null);

                    if (result == true)
                    {
                        FileInfo fi = new FileInfo(openFileService.FileName);
                        // Set before the file is read, so FileName keeps the path even if reading
                        // fails below.
                        this.FileName = fi.FullName;
                        this.lastOpenFileDirectory = fi.DirectoryName;
                        // Opening also moves the save dialog to the CSV's folder, so output lands
                        // beside the input by default.
                        this.lastSaveFileDirectory = fi.DirectoryName;

                        string line;
                        XMLDevice xd = new XMLDevice();
                        List<string[]> rows = new List<string[]>();
                        file = new StreamReader(this.FileName);
                        while ((line = file.ReadLine()) != null)
                        {
                            string[] items = line.Trim().Split(',');
                            rows.Add(items);
                        }

                        foreach (string[] items in rows)
                        {
                            xd.Type = items[0];
                            // The length test counts characters before dashes are removed, and
                            // only types longer than 11 characters change SaveFileName. For
                            // example, "AB-1234-5678-90" has 15 characters, loses its dashes to
                            // become "AB1234567890", and keeps its first 11, "AB123456789"; the
                            // save command then appends ".xml". Each qualifying row overwrites the
                            // previous one.
                            if (xd.Type.Length > 11)
                            {
                                this.SaveFileName = new string(xd.Type.Replace("-", "").Take(11).ToArray());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Dialog, file and read errors are all shown here. FileName and the
                    // directories assigned before the failure stay set.
                    messageBoxService.ShowError(ex.Message);
                }
                finally
                {
                    if (file != null)
                    {
                        file.Close();
                    }
                }

            }
        }
        #endregion
    }
}
