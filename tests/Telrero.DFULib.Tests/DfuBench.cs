using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using HidLibrary;
using Telrero.USBLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telrero.DFULib.Tests
{
    /// <summary>
    /// One test's devices: the simulated DFU device of stubs/native/STDFU.c (settings file named by
    /// STDFU_DEVICE, listed as a DFU interface in the SETUPAPI_DEVICE_LIST device list), an absent
    /// controller in normal mode unless Plug is called, and .dfu files made here.
    /// </summary>
    internal sealed class DfuBench : IDisposable
    {
        public const string DfuPath = @"\\?\usb#vid_0483&pid_df11#6&1f2e&0&1#{3fe809ab-fb91-4cb5-a643-69670d52366e}";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dfutest_" + Guid.NewGuid().ToString("N"));

        public DfuBench(string deviceSettings)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(DeviceFile, deviceSettings);
            File.WriteAllLines(Path.Combine(Dir, "devices.txt"), new[] { DfuPath });
            Environment.SetEnvironmentVariable("STDFU_DEVICE", DeviceFile);
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICE_LIST", Path.Combine(Dir, "devices.txt"));
            TelreroUSB.Instance.CloseDevice();
            HidDevices.Controller = new SimulatedController();
            HidDevices.Controller.Remove();
        }

        public string DeviceFile => Path.Combine(Dir, "dfu.txt");

        /// <summary>
        /// Plugs the controller in normal mode and opens it as the program does.
        /// </summary>
        public SimulatedController Plug(string product, int bcdDevice)
        {
            HidDevices.Controller = new SimulatedController { Product = product, Version = bcdDevice };
            Assert.True(TelreroUSB.Instance.OpenDevice());
            return HidDevices.Controller;
        }

        public void Dispose()
        {
            TelreroUSB.Instance.CloseDevice();
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Writes a DfuSe file: prefix, one target of alternate 0 (or the one given) with one element,
        /// suffix with CRC.
        /// </summary>
        public string WriteDfu(string fileName, string target, ushort bcdDevice, byte[] data, byte alternate = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            var name = new byte[255];
            Encoding.ASCII.GetBytes(target).CopyTo(name, 0);
            w.Write(Encoding.ASCII.GetBytes("DfuSe"));
            w.Write((byte)1);
            w.Write((uint)(11 + 274 + 8 + data.Length));
            w.Write((byte)1);
            w.Write(Encoding.ASCII.GetBytes("Target"));
            w.Write(alternate);
            w.Write(1u);
            w.Write(name);
            w.Write((uint)(8 + data.Length));
            w.Write(1u);
            w.Write(0x08000000u);
            w.Write((uint)data.Length);
            w.Write(data);
            w.Write(bcdDevice);
            w.Write((ushort)0xDF11);
            w.Write((ushort)0x0483);
            w.Write((ushort)0x011A);
            w.Write(Encoding.ASCII.GetBytes("UFD"));
            w.Write((byte)16);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in stream.ToArray())
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
                }
            }
            w.Write(crc);
            string path = Path.Combine(Dir, fileName);
            File.WriteAllBytes(path, stream.ToArray());
            return path;
        }

        public string WriteZedfu(string fileName, params string[] dfuFiles)
        {
            string path = Path.Combine(Dir, fileName);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string dfu in dfuFiles)
                {
                    zip.CreateEntryFromFile(dfu, Path.GetFileName(dfu));
                }
            }
            return path;
        }

        /// <summary>
        /// Runs body on a thread of its own, whose dispatcher (and the timers of the devices made
        /// there) ends with it.
        /// </summary>
        public static void OnOwnDispatcher(Action body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Pumps this thread's dispatcher, and so the upgrade timer, until done or the timeout.
        /// </summary>
        public static bool PumpUntil(Func<bool> done, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            var frame = new DispatcherFrame();
            var check = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            check.Tick += (s, e) => frame.Continue = !done() && DateTime.Now < deadline;
            check.Start();
            Dispatcher.PushFrame(frame);
            check.Stop();
            return done();
        }
    }
}
