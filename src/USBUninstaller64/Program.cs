/*
 * Takes a vendor ID and a product ID from the command line, removes matching USB devices, then
 * asks for a hardware rescan and exits with that rescan's result code.
 */
using System;

namespace USBUninstaller64
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both IDs are required; with fewer than two arguments nothing is removed and the exit
            // code stays 0.
            if (args.Length < 2)
            {
                Console.WriteLine("No Args");
                return;
            }
            string sVID = args[0];
            string sPID = args[1];

            Console.WriteLine("USBUninstall64 Started");

            Uninstaller.Uninstall(sVID, sPID);

            Console.WriteLine("USBUninstall Done");
            Console.WriteLine("Scan for hardware changes Started");

            uint devRes = Uninstaller.ScanForHardwareChanges();
            if (devRes == 0)
            {
                Console.WriteLine("Scan for hardware changes Done");
                Environment.ExitCode = 0;
            }
            else
            {
                Console.WriteLine(" Scan for hardware changes Error: " + devRes.ToString("X") + " !!!");
                Environment.ExitCode = (int)devRes;
            }
        }
    }
}
