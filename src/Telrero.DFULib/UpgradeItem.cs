namespace Telrero.DFULib;

/// <summary>
/// One device of a batch upgrade: the master (slave id -1) or a slave.
/// </summary>
public class UpgradeItem
{
    public UpgradeItem(int slaveId, string name)
    {
        SlaveId = slaveId;
        Name = name;
        Status = BatchUpgradeStatus.Idle;
    }

    public int SlaveId { get; }

    public string Name { get; }

    public BatchUpgradeStatus Status { get; set; }
}
