/*
 * Exercises the CSV-to-XML converter end to end through its save command, with stub dialog and
 * message services standing in for the UI. Each test writes a CSV into a fresh temporary folder,
 * points the converter's FileName at it, and lets the stub save dialog pick an output path. It
 * then runs SaveFileCommand and checks both the messages shown and the file written. The folder is
 * deleted in finally, so no output is left behind whether the test passes or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Cinch;
using MTDiagnosticTool;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class XMLConverterTests
    {
        /// <summary>
        /// Save-dialog stub with no UI: ShowDialog copies Choice into FileName and reports true, so
        /// the converter saves to whatever path the test put in Choice.
        /// </summary>
        private class ChosenFile : ISaveFileService
        {
            public string FileName { get; set; }

            public string Filter { get; set; }

            public string InitialDirectory { get; set; }

            public string Choice;

            public bool? ShowDialog(object owner)
            {
                FileName = Choice;
                return true;
            }
        }

        /// <summary>
        /// Records every message shown, with errors prefixed "error: " so a test can tell a failed
        /// save from the "Save Complete" notice; ShowYesNo always answers No.
        /// </summary>
        private class Messages : IMessageBoxService
        {
            public List<string> Shown = new List<string>();

            public void ShowError(string message)
            {
                Shown.Add("error: " + message);
            }

            public void ShowInformation(string message)
            {
                Shown.Add(message);
            }

            public CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon)
            {
                return CustomDialogResults.No;
            }
        }

        /// <summary>
        /// CSV to XML converter: rows of Type, bar, camera, LED, visible, value[, min, max] become
        /// a Device of bars, cameras and LEDs grouped by Id; a repeated LED keeps its first row.
        /// </summary>
        [Fact]
        public void CsvRowsBecomeADeviceOfBarsCamerasAndLeds()
        {
            // A GUID in "N" format gives a unique folder name, so leftover or concurrent runs
            // cannot collide.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string csv = Path.Combine(folder, "leds.csv");
                File.WriteAllLines(csv, new[]
                {
                    "ST-22,1,0,0,True,120,100,200",
                    "ST-22,1,0,1,False,5",
                    "ST-22,2,3,0,true,80",
                    "ST-22,1,0,0,True,999,1,2"
                });
                var save = new ChosenFile { Choice = Path.Combine(folder, "out.xml") };
                var messages = new Messages();
                // The converter reads the CSV named by FileName, and its save command shows the
                // stub dialog and writes to the chosen path.
                var converter = new XMLConverterViewModel(null, messages, save, null) { FileName = csv };

                converter.SaveFileCommand.Execute(null);

                // A successful save shows exactly one message, "Save Complete", and no error.
                Assert.Equal(new[] { "Save Complete" }, messages.Shown);
                XElement device = XDocument.Load(save.Choice).Root;
                Assert.Equal(XName.Get("Device", "urn:mtdiagnostic_app"), device.Name);
                Assert.Equal("ST-22", (string)device.Attribute("Type"));
                // Led elements are matched by local name, so the urn:mtdiagnostic_app namespace
                // does not matter. led.Parent is the camera and led.Parent.Parent the bar, and a
                // missing attribute casts to null, which string.Join renders as empty.
                string[] leds = device.Descendants().Where(e => e.Name.LocalName == "Led").Select(led => string.Join(" ",
                    (string)led.Parent.Parent.Attribute("Id"), (string)led.Parent.Attribute("Id"), (string)led.Attribute("Id"),
                    (string)led.Attribute("Visible"), (string)led.Attribute("Value"), (string)led.Attribute("Min"), (string)led.Attribute("Max"))).ToArray();
                // Traced: the second row has no Min or Max, giving "5" plus two trailing spaces.
                // The third row's "true" comes out as "True". The fourth row repeats bar 1, camera
                // 0, LED 0 and is dropped, so the first row's 120/100/200 survives.
                Assert.Equal(new[] { "1 0 0 True 120 100 200", "1 0 1 False 5  ", "2 3 0 True 80  " }, leds);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A save that fails, on a CSV that starts with a header row or on a target another
        /// program holds open, shows only its error; a CSV that fails leaves the target as it was.
        /// </summary>
        [Fact]
        public void FailedSaveShowsOnlyItsError()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string csv = Path.Combine(folder, "leds.csv");
                // The header row makes the conversion fail. The target is pre-filled with "kept"
                // to show that a failed conversion does not overwrite it.
                File.WriteAllLines(csv, new[] { "Type,Bar,Camera,Led,Visible,Value", "ST-22,1,0,0,True,120" });
                var save = new ChosenFile { Choice = Path.Combine(folder, "out.xml") };
                File.WriteAllText(save.Choice, "kept");
                var messages = new Messages();
                var converter = new XMLConverterViewModel(null, messages, save, null) { FileName = csv };

                converter.SaveFileCommand.Execute(null);

                Assert.StartsWith("error: ", messages.Shown.Single());
                Assert.Equal("kept", File.ReadAllText(save.Choice));

                File.WriteAllLines(csv, new[] { "ST-22,1,0,0,True,120" });
                // Clearing the recorded messages lets Single below check only what the second save
                // showed.
                messages.Shown.Clear();
                // FileShare.None holds the target exclusively for the whole using block, so the
                // converter's write fails even though the CSV is now valid.
                using (new FileStream(save.Choice, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    converter.SaveFileCommand.Execute(null);
                }

                Assert.StartsWith("error: ", messages.Shown.Single());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
