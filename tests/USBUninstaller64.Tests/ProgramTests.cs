/*
 * Each test writes three device paths to a temporary file and starts the built
 * USBUninstaller64.exe with that file named in SETUPAPI_DEVICE_LIST. It then checks the program's
 * standard output, its exit code and which paths remain in the file. Run can also set
 * CFGMGR32_REENUMERATE_RESULT to choose the rescan result.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace USBUninstaller64.Tests
{
    /// <summary>
    /// Runs USBUninstaller64 as its own process on the device-manager stand-in (stubs/native),
    /// with a device list made by each test.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string UsbInterfaceGuid = "{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        /// <summary>
        /// Entries 0 and 2 share vid 2453 and pid 0100, while entry 1 differs, so filtering on
        /// those IDs should leave only entry 1.
        /// </summary>
        private readonly string[] devices =
        {
            @"\\?\usb#vid_2453&pid_0100#5&1a2b&0&1#" + UsbInterfaceGuid,
            @"\\?\usb#vid_046d&pid_c52b#5&2b3c&0&2#" + UsbInterfaceGuid,
            @"\\?\usb#vid_2453&pid_0100#5&3c4d&0&3#" + UsbInterfaceGuid
        };
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own file, which the
        /// constructor fills and Dispose deletes.
        /// </summary>
        private readonly string deviceList = Path.GetTempFileName();

        public ProgramTests()
        {
            File.WriteAllLines(deviceList, devices);
        }

        public void Dispose()
        {
            File.Delete(deviceList);
        }

        [Fact]
        public void RemovesTheMatchingDevicesAndRescans()
        {
            int exitCode = Run(null, out string output, "2453", "0100");

            Assert.Equal(new[] { devices[1] }, File.ReadAllLines(deviceList));
            Assert.Contains("Uninstalling:  " + devices[0] + Environment.NewLine + "OK", output);
            Assert.Contains("Uninstalling:  " + devices[2] + Environment.NewLine + "OK", output);
            Assert.Contains("Removed 2 Devices", output);
            Assert.Contains("Scan for hardware changes Done", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void FewerThanTwoArgumentsRemoveNothing()
        {
            int exitCode = Run(null, out string output, "2453");

            Assert.Equal("No Args", output.Trim());
            Assert.Equal(devices, File.ReadAllLines(deviceList));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void FailedRescanPrintsItsCodeInHexAndExitsWithIt()
        {
            int exitCode = Run("0x13", out string output, "2453", "0100");

            // The 0x13 set in the environment appears as 13, hex without a prefix, and also comes
            // back as exit code 19.
            Assert.Contains("Scan for hardware changes Error: 13 !!!", output);
            Assert.Equal(0x13, exitCode);
        }

        private int Run(string rescanResult, out string output, params string[] args)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "USBUninstaller64.exe");
            // Mono.Runtime exists only under Mono, and there the exe path is passed as the first
            // argument to the mono launcher.
            bool onMono = Type.GetType("Mono.Runtime") != null;
            // Arguments are joined with spaces and not quoted, so no argument may contain a space.
            var startInfo = new ProcessStartInfo(onMono ? "mono" : program)
            {
                Arguments = (onMono ? "\"" + program + "\" " : "") + string.Join(" ", args),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["SETUPAPI_DEVICE_LIST"] = deviceList;
            // Removing it first stops a value inherited from the runner's environment from
            // reaching tests that pass null.
            startInfo.EnvironmentVariables.Remove("CFGMGR32_REENUMERATE_RESULT");
            if (rescanResult != null)
                startInfo.EnvironmentVariables["CFGMGR32_REENUMERATE_RESULT"] = rescanResult;

            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, because waiting first could block
                // once the program fills the redirected pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
