using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Telrero.DFULib;

/// <summary>
/// Runs a batch upgrade: the master (slave id -1) and then each slave of the connected device, from
/// a ".zedfu" batch file, a zip archive holding a master .dfu and a slave .dfu (target name with
/// "-SLAVE"). Each step is one UpgradeDevice.ExecuteBatchUpgradeStep; each step has three phases
/// (erase, download, verify) for the progress.
/// </summary>
public class BatchUpgradeMgr
{
    private const int PHASES_PER_STEP = 3;

    private readonly UpgradeDevice device;
    private List<UpgradeItem> upgradeItems = new List<UpgradeItem>();
    private int step;
    private int phase;

    public BatchUpgradeMgr(UpgradeDevice device)
    {
        this.device = device;
        ResetFiles();
        ResetStatus();
    }

    public UpgradeFile FileMaster { get; private set; }

    public UpgradeFile FileSlave { get; private set; }

    /// <summary>
    /// True once a batch file with both images is open.
    /// </summary>
    public bool Enabled { get; private set; }

    /// <summary>
    /// True while a Rev 2.1 device stays in DFU mode between the steps of a batch.
    /// </summary>
    public bool BatchMode { get; set; }

    public bool Upgrading { get; private set; }

    public BatchUpgradeStatus Status { get; private set; }

    public List<UpgradeItem> UpgradeItems
    {
        get { return upgradeItems; }
        set { upgradeItems = value; }
    }

    public int MasterFileVersion
    {
        get { return (int)FileMaster.VersionNumber; }
    }

    public int SlaveFileVersion
    {
        get { return (int)FileSlave.VersionNumber; }
    }

    public byte ProgressPercent
    {
        get
        {
            if (upgradeItems.Count == 0)
            {
                return (byte)(Status == BatchUpgradeStatus.Done ? 100 : 0);
            }
            int done = Math.Min(step * PHASES_PER_STEP + phase, upgradeItems.Count * PHASES_PER_STEP);
            return (byte)(done * 100 / (upgradeItems.Count * PHASES_PER_STEP));
        }
    }

    public string StatusString
    {
        get
        {
            switch (Status)
            {
                case BatchUpgradeStatus.Upgrading:
                    return String.Format("Upgrading {0} ({1} of {2})", upgradeItems[step].Name, step + 1, upgradeItems.Count);
                case BatchUpgradeStatus.Done:
                    return "Batch upgrade done";
                case BatchUpgradeStatus.Aborted:
                    return "Batch upgrade aborted";
                case BatchUpgradeStatus.Defective:
                    return "Batch upgrade file error";
                default:
                    return "Idle";
            }
        }
    }

    public void ResetFiles()
    {
        FileMaster = new UpgradeFile();
        FileSlave = new UpgradeFile();
        Enabled = false;
    }

    public void ResetStatus()
    {
        Status = Enabled ? BatchUpgradeStatus.Idle : BatchUpgradeStatus.Defective;
        Upgrading = false;
        upgradeItems = new List<UpgradeItem>();
        step = 0;
        phase = 0;
    }

    /// <summary>
    /// Extracts the .dfu files of the archive to a new temporary folder and opens the one with a
    /// "-SLAVE" target as the slave file and the other as the master file.
    /// </summary>
    /// <returns>True when both files opened.</returns>
    public bool OpenBatchUpgradeFile(string fileName)
    {
        ResetFiles();
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "zedfu_" + Path.GetFileNameWithoutExtension(fileName) + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (ZipArchive archive = ZipFile.OpenRead(fileName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(x => x.Name.EndsWith(".dfu", StringComparison.OrdinalIgnoreCase)))
                {
                    string path = Path.Combine(dir, entry.Name);
                    entry.ExtractToFile(path, true);
                    UpgradeFile file = new UpgradeFile(path);
                    if (file.Slave)
                    {
                        FileSlave = file;
                    }
                    else
                    {
                        FileMaster = file;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
        {
            DeviceManagementDfu.LogError("OpenBatchUpgradeFile - Exception " + e.ToString());
        }
        Enabled = FileMaster.Opened && FileSlave.Opened;
        return Enabled;
    }

    /// <summary>
    /// Lists the master and the slaves found on the device and starts the master step.
    /// </summary>
    public bool Start()
    {
        if (!Enabled || device.DeviceMode == DeviceMode.NotFound)
        {
            return false;
        }
        ResetStatus();
        upgradeItems.Add(new UpgradeItem(-1, device.DeviceName));
        foreach (int slaveId in device.SlaveList)
        {
            upgradeItems.Add(new UpgradeItem(slaveId, device.DeviceName + "-SLAVE " + slaveId));
        }
        Status = BatchUpgradeStatus.Upgrading;
        Upgrading = true;
        TryNext();
        return Upgrading;
    }

    /// <summary>
    /// Starts the current step, when a batch runs and a step is left.
    /// </summary>
    public void TryNext()
    {
        if (!Upgrading || step >= upgradeItems.Count)
        {
            return;
        }
        phase = 0;
        upgradeItems[step].Status = BatchUpgradeStatus.Upgrading;
        device.ExecuteBatchUpgradeStep(upgradeItems[step].SlaveId);
    }

    public bool HasNext()
    {
        return Upgrading && step + 1 < upgradeItems.Count;
    }

    /// <summary>
    /// Marks the current step done and moves to the next one without starting it.
    /// </summary>
    public void SetStepDone()
    {
        if (!Upgrading)
        {
            return;
        }
        upgradeItems[step].Status = BatchUpgradeStatus.Done;
        step++;
        phase = 0;
        if (step >= upgradeItems.Count)
        {
            Status = BatchUpgradeStatus.Done;
            Upgrading = false;
        }
    }

    /// <summary>
    /// Marks the current step done and starts the next one.
    /// </summary>
    /// <returns>False when no step was left and the batch is done.</returns>
    public bool Next()
    {
        SetStepDone();
        if (!Upgrading)
        {
            return false;
        }
        TryNext();
        return true;
    }

    public void NextPhase()
    {
        if (Upgrading && phase < PHASES_PER_STEP - 1)
        {
            phase++;
        }
    }

    public void Abort()
    {
        if (!Upgrading)
        {
            return;
        }
        upgradeItems[step].Status = BatchUpgradeStatus.Aborted;
        Status = BatchUpgradeStatus.Aborted;
        Upgrading = false;
    }
}
