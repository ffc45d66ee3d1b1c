namespace EvteTo.Deem.Common.Targets.Intelligence;

/// <summary>
/// These are static readonly rather than const, so callers read the value at run time and cannot
/// use them as switch case labels or attribute arguments.
/// </summary>
public static class AttributeNames
{
    public static readonly string ProcessorTotalUserTotalTime = "processor_total_user_totaltime";
    public static readonly string ProcessorTotalIdleTotalTime = "processor_total_idle_totaltime";
    public static readonly string ProcessorTotalPrivilegedTotalTime = "processor_total_privileged_totaltime";
    public static readonly string ProcessorTotalProcessorTotalTime = "processor_total_processor_totaltime";
    /// <summary>
    /// The indexed GPU keys below are this prefix followed by a digit, for example "gpu_name" plus
    /// 0 gives "gpu_name0".
    /// </summary>
    public static readonly string GpuNamePrefix = "gpu_name";
    public static readonly string GpuUsagePrefix = "gpu_usage";
    /// <summary>
    /// The key says "received" while the member says Inbound, so search by the string value when
    /// matching reported data.
    /// </summary>
    public static readonly string NetworkInterfacePacketsInboundErrors = "network_interface_packets_received_errors";
    public static readonly string NetworkInterfacePacketsOutboundErrors = "network_interface_packets_outbound_errors";
    /// <summary>
    /// The key holds average seconds per disk read, whatever the member name suggests.
    /// </summary>
    public static readonly string DiskTotalReadFrequency = "physicaldisk_avg_disk_sec_read";
    public static readonly string DiskTotalWriteFrequency = "physicaldisk_avg_disk_sec_write";
    public static readonly string DiskTotalFreeSpaceMBs = "logicaldisk_free_space_mbytes";
    public static readonly string MemoryCommitedBytesInUse = "memory_commited_bytes_in_use";
    public static readonly string MemoryPagingFileUsage = "paging_file_usage";
    public static readonly string MemoryUsagePercent = "memory_usage_percent";
    public static readonly string ThermalZoneInformationZoneTemperature = "thermal_zone_information_zone_temperature";
    public static readonly string BatteryStatusChargeRate = "battery_status_charge_rate";
    public static readonly string BatteryStatusDischargeRate = "battery_status_discharge_rate";
    public static readonly string BatteryStatusRemainingCapacity = "battery_status_remaining_capacity";

    /// <summary>
    /// This group sits beside similar keys above, such as MemoryUsagePercent, with different
    /// strings, so each one is reported as a separate field.
    /// </summary>
    public static readonly string ProcessorUsagePercentage = "processor_usage_percentage";
    public static readonly string MemoryUsagePercentage = "memory_usage_percentage";
    public static readonly string DiskIOBytesSec = "disk_io_bytes_sec";
    public static readonly string NetworkInterfaceBytesSec = "network_interface_bytes_sec";
    /// <summary>
    /// The fixed names cover indexes 0 to 2 only.
    /// </summary>
    public static readonly string GpuName0 = "gpu_name0";
    public static readonly string GpuName1 = "gpu_name1";
    public static readonly string GpuName2 = "gpu_name2";
    public static readonly string GpuUsagePercentage0 = "gpu_usage0";
    public static readonly string GpuUsagePercentage1 = "gpu_usage1";
    public static readonly string GpuUsagePercentage2 = "gpu_usage2";

    public static readonly string User = "user";

    /// <summary>
    /// The bare key "name" comes from PackageName.
    /// </summary>
    public static readonly string PackageName = "name";
    public static readonly string ProcessCount = "process_count";

    public static readonly string IsPresent = "is_present";
    public static readonly string HasProblem = "has_problem";
    public static readonly string ProblemCode = "problem_code";
}
