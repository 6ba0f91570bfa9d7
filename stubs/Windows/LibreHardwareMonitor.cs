// Stand-in for LibreHardwareMonitorLib (not served by NuGet): only the members the RigRoom agent calls.
// The real library reads sensors through a kernel driver that this machine does not have, so Computer
// opens with no hardware and the agent reports that no temperature/GPU sensor was found.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}

public enum SensorType
{
    Voltage,
    Power,
    Clock,
    Temperature,
    Load,
    Fan,
    Data,
    SmallData,
    Throughput
}

public interface ISensor
{
    IHardware Hardware { get; }
    int Index { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.AsReadOnly();

    public void Open()
    {
        // No sensor driver here: nothing to add.
    }

    public void Close() => _hardware.Clear();
}
