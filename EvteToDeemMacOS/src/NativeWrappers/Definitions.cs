/*
 * Mirrors the native library's event codes and data records so they can be marshaled into managed
 * code. The two enums give each native event a numeric code, grouped into bands. The structs
 * describe fixed binary layouts whose MarshalAs attributes pin each field's native width. Because
 * C# structs default to sequential layout, field order here is the layout contract, so reordering
 * or inserting fields shifts every later offset.
 */
#region

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

#endregion

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <remarks>
///     You must keep this in sync with EventsDefs.h in the native implementation.
/// </remarks>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matching the native naming convention.")]
public enum UserEventsDefs
{
    /// <summary>
    /// User event codes are banded in steps of 20, with each start and stop pair one apart, for
    /// example lock 20 and unlock 21.
    /// </summary>
    UE_LOGON = 1,
    UE_LOGOUT = 2,
    UE_LOGON_FAILED = 3,

    UE_LOCK = 20,
    UE_UNLOCK = 21,

    UE_SLEEP = 40,
    UE_WAKE = 41,

    UE_BOOT = 60,
    UE_SHUTDOWN = 61,

    UE_SCREEN_SAVER_ON = 80,
    UE_SCREEN_SAVER_OFF = 81
}

/// <remarks>
///     You must keep this in sync with EventsDefs.h in the native implementation.
/// </remarks>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matching the native naming convention.")]
public enum ProcessEventsDefs
{
    /// <summary>
    /// Process codes start at 200, above every user code, so the two enums never share a value.
    /// </summary>
    PE_PROCESS_STARTED = 200,
    PE_PROCESS_ENDED = 201,
    PE_PROCESS_ACTIVATED = 210,
    PE_PROCESS_DEACTIVATED = 211
}

[ExcludeFromCodeCoverage]
public struct ThermalSensorsData
{
    [MarshalAs(UnmanagedType.U8)] public ulong CpuTemperature; // celsius
}

[ExcludeFromCodeCoverage]
public struct ResourceConsumerEventData
{
    [MarshalAs(UnmanagedType.U8)]
    public readonly ulong TimeStamp;

    [MarshalAs(UnmanagedType.U4)]
    public readonly uint AppResourceConsumerCount;

    /// <summary>
    /// Marshaled inline as exactly 50 elements whatever AppResourceConsumerCount holds, so
    /// SizeConst must match the native array length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
    public readonly AppResourceConsumerData[] AppResourceConsumerList;

    public readonly DeviceResourceConsumerData DeviceResourceConsumer;
}

[ExcludeFromCodeCoverage]
public struct NetEventDot11StatsData
{
    [MarshalAs(UnmanagedType.I4)] public int Dot11SignalQuality;

    [MarshalAs(UnmanagedType.I4)] public int Dot11Rssi;

    [MarshalAs(UnmanagedType.I4)] public int Dot11SignalNoise;
}

[ExcludeFromCodeCoverage]
public struct NetEventL2StatsData
{
    [MarshalAs(UnmanagedType.U8)] public ulong L2TxLinkSpeedBitsPs;

    [MarshalAs(UnmanagedType.U8)] public ulong L2RxLinkSpeedBitsPs;

    [MarshalAs(UnmanagedType.U8)] public ulong L2TxAvgBps;

    [MarshalAs(UnmanagedType.U8)] public ulong L2RxAvgBps;
}

[ExcludeFromCodeCoverage]
public struct NetworkUtilizationData
{
    [MarshalAs(UnmanagedType.U4)] public uint InErrors;

    [MarshalAs(UnmanagedType.U4)] public uint OutErrors;
}

[ExcludeFromCodeCoverage]
public struct MemoryUtilizationData
{
    [MarshalAs(UnmanagedType.U8)] public ulong TotalPhysical;

    [MarshalAs(UnmanagedType.U8)] public ulong CommittedBytesInUse;

    /// <summary>
    /// The percentage is stored as a 4-byte float, unlike the 8-byte counters before it.
    /// </summary>
    [MarshalAs(UnmanagedType.R4)] public float UsagePercent;

    [MarshalAs(UnmanagedType.R4)] public float PagingFileUsage;
}

[ExcludeFromCodeCoverage]
public struct NetEventL2Data
{
    [MarshalAs(UnmanagedType.U4)] public int EventType;

    /// <summary>
    /// Nested structs are laid out inline in this order, so the size of each one shifts the offsets
    /// of those after it.
    /// </summary>
    public NetEventCommonData CommonInfo;
    public NetEventIPData IpInfo;
    public NetEventDot11BasicData Dot11BasicInfo;
    public NetEventDot11SecurityData Dot11SecurityInfo;
    public NetEventL2StatsData L2StatsInfo;
    public NetEventDot11StatsData Dot11StatsInfo;
}
