/*
 * Sequential, ANSI-charset structures that mirror native device performance data so it can be
 * marshalled into managed code. Also declares the interface of a source that raises device
 * performance events. Field order and marshalling attributes define the binary layout, so
 * reordering, adding or retyping a field shifts every later offset.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers;

[ExcludeFromCodeCoverage]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DevicePerfEventData
{
    public CpuUtilizationData CpuUtilization;

    [MarshalAs(UnmanagedType.U4)] public uint GpuCount;

    /// <summary>
    /// ByValArray with SizeConst 3 embeds exactly three elements inline, and the marshaller copies
    /// all three regardless of GpuCount.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public GpuUtilizationData[] GpuUtilizationList;

    public NetworkUtilizationData NetworkUtilization;

    public DiskUtilizationData DiskUtilization;

    public MemoryUtilizationData MemoryUtilization;

    public ThermalSensorsData ThermalUtilization;

    [MarshalAs(UnmanagedType.U4)] public uint BatteryCount;

    /// <summary>
    /// Also three inline elements, copied whatever BatteryCount holds.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public BatteryUtilizationData[] BatteryUtilization;
}

[ExcludeFromCodeCoverage]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct GpuUtilizationData
{
    /// <summary>
    /// ByValTStr reserves a fixed 256-byte inline ANSI buffer. The string is read up to the first
    /// null, and when marshalled outward it is cut to 255 characters plus a terminator.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Model;
    
    [MarshalAs(UnmanagedType.U4)]
    public uint VendorId;

    [MarshalAs(UnmanagedType.U4)]
    public uint DeviceId;
    
    [MarshalAs(UnmanagedType.U8)]
    public ulong TotalMemory;

    [MarshalAs(UnmanagedType.U4)]
    public uint Integrated;

    [MarshalAs(UnmanagedType.U4)]
    public uint Utilization;
}

[ExcludeFromCodeCoverage]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BatteryUtilizationData
{
    /// <summary>
    /// Same fixed 256-byte ANSI buffer as the GPU model name.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string SerialNo;

    [MarshalAs(UnmanagedType.U8)]
    public ulong CapacityRemaining;

    [MarshalAs(UnmanagedType.R4)]
    public float ChargeRate;

    [MarshalAs(UnmanagedType.R4)]
    public float DischargeRate;
}

[ExcludeFromCodeCoverage]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DiskUtilizationData
{
    [MarshalAs(UnmanagedType.U8)]
    public ulong ReadFrequency;

    [MarshalAs(UnmanagedType.U8)]
    public ulong WriteFrequency;

    [MarshalAs(UnmanagedType.U8)]
    public ulong ReadSpeed;

    [MarshalAs(UnmanagedType.U8)]
    public ulong WriteSpeed;

    [MarshalAs(UnmanagedType.R8)]
    public double TotalFreeSpaceMBs;
}

[ExcludeFromCodeCoverage]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct CpuUtilizationData
{
    [MarshalAs(UnmanagedType.R4)]
    public float UserPercent;

    [MarshalAs(UnmanagedType.R4)]
    public float IdlePercent;

    [MarshalAs(UnmanagedType.R4)]
    public float SystemPercent;

    [MarshalAs(UnmanagedType.R4)]
    public float TotalTime;
}

/// <summary>
/// Disposable event source that raises DevicePerfEventReceived.
/// </summary>
public interface INativeDevicePerfEventSource : IDisposable
{
    event EventHandler<DevicePerfEvent> DevicePerfEventReceived;
}
