using System.Collections.Generic;

namespace Telrero.DFULib;

/// <summary>
/// The slave inventory of a DFU Rev 2.1 master: how many slaves it is configured for and which
/// slave ids answered its scan.
/// </summary>
public class DfuDeviceSlaves
{
    private readonly List<int> slaveList = new List<int>();

    /// <summary>
    /// Name of the master the inventory belongs to.
    /// </summary>
    public string DeviceName { get; set; } = "";

    public bool Rev21 { get; set; }

    public bool HaveSlaves { get; set; }

    /// <summary>
    /// Number of slaves the master reports it is configured for.
    /// </summary>
    public int ConfigSlavesNum { get; set; }

    /// <summary>
    /// Number of slaves the application expects; zero lets the master scan for all it can hold.
    /// </summary>
    public int DeviceSlavesNum { get; set; }

    /// <summary>
    /// The count sent with CMD_SETSLAVESNUM.
    /// </summary>
    public int SlavesNumForScan
    {
        get { return DeviceSlavesNum > 0 ? DeviceSlavesNum : UpgradeDevice.SLAVES_NUM_MAX; }
    }

    public int SlavesNum
    {
        get { return slaveList.Count; }
    }

    public List<int> SlaveList
    {
        get { return slaveList; }
    }

    public void Clear()
    {
        slaveList.Clear();
        HaveSlaves = false;
        Rev21 = false;
        ConfigSlavesNum = 0;
    }
}
