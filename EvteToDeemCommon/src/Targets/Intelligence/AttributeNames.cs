/*
 * Gives fixed string keys for processor, GPU, network, disk, memory, thermal, battery, user,
 * package and problem attributes. Because each is a const, its text is copied into any referencing
 * assembly at compile time, so changing a value means rebuilding those assemblies.
 */
namespace EvteTo.Deem.Common.Targets.Intelligence;

/// <summary>
/// These are const, so callers can use them as switch case labels and attribute arguments.
/// </summary>
public static class AttributeNames
{
    public const string ProcessorTotalUserTotalTime = "processor_total_user_totaltime";
    public const string ProcessorTotalIdleTotalTime = "processor_total_idle_totaltime";
    public const string ProcessorTotalPrivilegedTotalTime = "processor_total_privileged_totaltime";
    public const string ProcessorTotalProcessorTotalTime = "processor_total_processor_totaltime";
    /// <summary>
    /// The indexed keys below are this prefix plus a digit: "gpu_name" + "0" gives GpuName0's
    /// "gpu_name0", and GpuUsagePrefix forms the gpu_usage keys the same way.
    /// </summary>
    public const string GpuNamePrefix = "gpu_name";
    public const string GpuUsagePrefix = "gpu_usage";
    /// <summary>
    /// The value says "received" while the name says Inbound; lookups match the string, not the
    /// name.
    /// </summary>
    public const string NetworkInterfacePacketsInboundErrors = "network_interface_packets_received_errors";
    public const string NetworkInterfacePacketsOutboundErrors = "network_interface_packets_outbound_errors";
    public const string DiskTotalReadFrequency = "physicaldisk_avg_disk_sec_read";
    public const string DiskTotalWriteFrequency = "physicaldisk_avg_disk_sec_write";
    public const string DiskTotalFreeSpaceMBs = "logicaldisk_free_space_mbytes";
    public const string MemoryCommitedBytesInUse = "memory_commited_bytes_in_use";
    public const string MemoryPagingFileUsage = "paging_file_usage";
    /// <summary>
    /// MemoryUsagePercent and MemoryUsagePercentage below are distinct keys, "memory_usage_percent"
    /// and "memory_usage_percentage", so one never matches the other.
    /// </summary>
    public const string MemoryUsagePercent = "memory_usage_percent";
    public const string ThermalZoneInformationZoneTemperature = "thermal_zone_information_zone_temperature";
    public const string BatteryStatusChargeRate = "battery_status_charge_rate";
    public const string BatteryStatusDischargeRate = "battery_status_discharge_rate";
    public const string BatteryStatusRemainingCapacity = "battery_status_remaining_capacity";

    public const string ProcessorUsagePercentage = "processor_usage_percentage";
    public const string MemoryUsagePercentage = "memory_usage_percentage";
    public const string DiskIOBytesSec = "disk_io_bytes_sec";
    public const string NetworkInterfaceBytesSec = "network_interface_bytes_sec";
    /// <summary>
    /// Named constants cover only indexes 0 through 2.
    /// </summary>
    public const string GpuName0 = "gpu_name0";
    public const string GpuName1 = "gpu_name1";
    public const string GpuName2 = "gpu_name2";
    public const string GpuUsagePercentage0 = "gpu_usage0";
    public const string GpuUsagePercentage1 = "gpu_usage1";
    public const string GpuUsagePercentage2 = "gpu_usage2";

    public const string User = "user";

    /// <summary>
    /// The value is the bare "name", so it differs from the gpu_name keys and stays a separate
    /// switch case.
    /// </summary>
    public const string PackageName = "name";
    public const string ProcessCount = "process_count";

    public const string IsPresent = "is_present";
    public const string HasProblem = "has_problem";
    public const string ProblemCode = "problem_code";
}
