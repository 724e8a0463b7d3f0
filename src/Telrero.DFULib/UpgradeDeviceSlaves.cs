using System;
using System.Threading;
using System.Threading.Tasks;
using Telrero.USBLib;

namespace Telrero.DFULib
{
    public partial class UpgradeDevice
    {
        internal const int SLAVE_INFO_BLOCK = 2;
        internal const int POST_RESET_POLL_MS = 500;
        internal const int POST_RESET_POLLS = 20;

        /// <summary>
        /// Reads the slave inventory of a Rev 2.1 master: an upload of block 2 on alternate 1
        /// returns the configured slave count, the count of slaves found and their ids.
        /// </summary>
        /// <returns>True when the inventory was read.</returns>
        public unsafe bool GetDFUSlaveInfo(String devicepath)
        {
            uint hDevice = 0;
            DFUSTATUS dfuStatus = new DFUSTATUS();
            Byte[] buffer = new Byte[64];
            bool result = false;

            dfuSlaves.SlaveList.Clear();
            dfuSlaves.HaveSlaves = false;
            fixed (Byte* buf = buffer)
            {
                if (STDFU_Open(devicepath, &hDevice) != STDFUPRT_NOERROR)
                {
                    return false;
                }
                if (STDFU_SelectCurrentConfiguration(&hDevice, 0, 0, 1) == STDFUPRT_NOERROR)
                {
                    STDFU_Getstatus(&hDevice, &dfuStatus);
                    for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                    {
                        STDFU_Clrstatus(&hDevice);
                        STDFU_Getstatus(&hDevice, &dfuStatus);
                    }
                    if (STDFU_Upload(&hDevice, buf, (uint)buffer.Length, SLAVE_INFO_BLOCK) == STDFUPRT_NOERROR)
                    {
                        dfuSlaves.ConfigSlavesNum = buf[0];
                        for (int i = 0; i < buf[1] && i + 2 < buffer.Length; i++)
                        {
                            dfuSlaves.SlaveList.Add(buf[i + 2]);
                        }
                        dfuSlaves.HaveSlaves = dfuSlaves.SlavesNum > 0;
                        result = true;
                    }
                }
                STDFU_Close(&hDevice);
            }
            LogUpgradeProgress("GetDFUSlaveInfo done - " + dfuSlaves.SlavesNum + " slaves");
            return result;
        }

        /// <summary>
        /// Clears the state of a finished or aborted upgrade and starts an upgrade of the selected
        /// device from the open file; from Normal mode the device is first reset into DFU mode.
        /// </summary>
        public void Reset()
        {
            UpgradeAborted = false;
            UpgradeStatus = UpgradeStatus.Idle;
            ProgressPercent = 0;
            if (CanExecuteStartUpgradeCommand())
            {
                ExecuteStartUpgradeCommand(zenrolioSlaveId);
            }
        }

        /// <summary>
        /// After the device was reset, waits until its USB device is listed again (up to 10 s)
        /// and then finds it again.
        /// </summary>
        public async Task PostResetAsync()
        {
            for (int i = 0; i < POST_RESET_POLLS && !FindDeviceUsbClass(); i++)
            {
                await TaskEx.Delay(POST_RESET_POLL_MS);
            }
            FindDevice();
        }
    }
}
