/*
 * Wraps native macOS telemetry records in managed event objects that implement IIntelligenceEvent.
 * Each object offers two outputs: a JSON-like ToString for log lines and a DataDictionary of
 * string keys and values. Most classes have a static FromNative factory that reads every value
 * from a native record in one pass. The two resource-consumption classes have no factory, so
 * callers set their properties directly. DevicePerfEvent flattens its nested GPU and battery lists
 * into numbered keys and summed totals. ProcessEvent maps its lifecycle enum to display names and
 * log names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.Targets.Intelligence;

namespace EvteTo.Deem.MacOS.NativeWrappers
{
	/// <summary>
	/// Holds one application hang record. EventType, EventName and EventStatus are fixed constants;
	/// FromNative fills the other properties.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class AppHangEvent : IIntelligenceEvent
	{
		public string EventType => "apps";
		public string EventName => "Application Hang";
		public string EventStatus => "complete";

		public string Application { get; set; }
		public string AppPath { get; set; }
		public string AppVersion { get; set; }
		public string AppPublisher { get; set; }
		public ulong AppHangDuration { get; set; }

		/// <summary>
		/// Calls each native getter once and keeps only the returned values, not the native record
		/// itself.
		/// </summary>
		public static AppHangEvent FromNative(AppHangEventData native)
		{
			return new AppHangEvent
			{
				Application = native.GetApplication(),
				AppPath = native.GetAppPath(),
				AppVersion = native.GetVersion(),
				AppPublisher = native.GetPublisher(),
				AppHangDuration = native.GetDuration()
			};
		}

		/// <summary>
		/// Doubled braces in the interpolated strings emit literal { and }. EventType and EventName
		/// are quoted, but the application values are inserted without quotes.
		/// </summary>
		public override string ToString()
		{
			return $"{{ \"EventType\" : \"{EventType}\", " +
				   $"\"EventName\" : \"{EventName}\", " +
				   $"\"AppName\" : {Application}, " +
				   $"\"AppPath\" : {AppPath}, " +
				   $"\"AppVendor\" : {AppPublisher}, " +
				   $"\"AppVersion\" : {AppVersion}, " +
				   $"\"HangDuration\" : {AppHangDuration} }}";
		}

		/// <summary>
		/// Builds the key/value map under keys that differ from the ToString labels, such as
		/// publisher instead of AppVendor. The ulong duration becomes a decimal string, so 1500
		/// gives "1500" under duration_millis. A null string property is stored as a null value,
		/// which Dictionary allows.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_name", EventName },
				{ "event_type", EventType },
				{ "event_status", EventStatus },
				{ "publisher", AppPublisher},
				{ "version", AppVersion},
				{ "application", Application},
				{ "app_path", AppPath},
				{ "duration_millis", Convert.ToString(AppHangDuration) }
			};
		}
	}

	/// <summary>
	/// Holds a per-application resource sample. There is no FromNative or constructor, so Timestamp
	/// and every other value come from the caller and default to 0 or null until they are set.
	/// </summary>
	public class AppResourceConsumerEvent : IIntelligenceEvent
	{
		public ulong Timestamp { get; set; }
		public string EventType => "resource_consumption";
		public string EventName => "app_resource_consumption";
		public uint ProcessCount { get; set; }
		public float CpuUsagePercent { get; set; }
		public float MemoryUsagePercent { get; set; }
		public float GpuUsagePercent0 { get; set; }
		public float GpuUsagePercent1 { get; set; }
		public float GpuUsagePercent2 { get; set; }
		public ulong DiskIOBytesPerSec { get; set; }
		public ulong NetworkInterfaceBytesPerSec { get; set; }
		public string User { get; set; }
		public string PackageName { get; set; }

		public override string ToString()
		{
			// Takes keys from AttributeNames so the labels match those in DataDictionary. Every
			// value is wrapped in quotes, including numbers such as ProcessCount.
			return "{\"EventType\" : \"" + EventType + "\", \"EventName\" : \"" + EventName + "\", " +
				$"\"deem_event_time\" : \"{Timestamp}\", " +
				$"\"{AttributeNames.ProcessCount}\" : \"{ProcessCount}\", " +
				$"\"{AttributeNames.ProcessorUsagePercentage}\" : \"{CpuUsagePercent}\" " +
				$"\"{AttributeNames.MemoryUsagePercentage}\" : \"{MemoryUsagePercent}\" " +
				$"\"{AttributeNames.DiskIOBytesSec}\" : \"{DiskIOBytesPerSec}\" " +
				$"\"{AttributeNames.User}\" : \"{User}\" " +
				$"\"{AttributeNames.PackageName}\" : \"{PackageName}\" " +
				$"}}";
		}
		
		/// <summary>
		/// Converts numbers with Convert.ToString, which follows the current culture. A float such
		/// as 12.5 can therefore appear as "12,5" under some locales.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_name", EventName },
				{ "event_type", EventType},
				{ "deem_event_time", Convert.ToString(Timestamp) },
				{ AttributeNames.ProcessCount, Convert.ToString(ProcessCount) },
				{ AttributeNames.ProcessorUsagePercentage, Convert.ToString(CpuUsagePercent) },
				{ AttributeNames.MemoryUsagePercentage,  Convert.ToString(MemoryUsagePercent) },
				{ AttributeNames.DiskIOBytesSec, Convert.ToString(DiskIOBytesPerSec) },
				{ AttributeNames.User, User },
				{ AttributeNames.PackageName, PackageName }
			};
		}
	}

	/// <summary>
	/// Has the same shape as AppHangEvent plus a process id and user. The duration is written under
	/// the same duration_millis key, so consumers tell the two apart by event_name.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class AppUnresponsiveEvent : IIntelligenceEvent
	{
		public string EventType => "apps";
		public string EventName => "Application Unresponsive";
		public string EventStatus => "complete";
		public int Pid { get; set; }
		public string Application { get; set; }
		public string AppPath { get; set; }
		public string User { get; set; }
		public string AppVersion { get; set; }
		public string AppPublisher { get; set; }
		public ulong AppUnresponsiveDuration { get; set; }

		/// <summary>
		/// Copies Pid and the strings straight from the native getters without null substitution,
		/// so a null returned here stays null in DataDictionary.
		/// </summary>
		public static AppUnresponsiveEvent FromNative(AppUnresponsiveEventData native)
		{
			return new AppUnresponsiveEvent
			{
				Pid = native.GetPid(),
				Application = native.GetApplication(),
				AppPath = native.GetAppPath(),
				User = native.GetUser(),
				AppVersion = native.GetVersion(),
				AppPublisher = native.GetPublisher(),
				AppUnresponsiveDuration = native.GetDuration()
			};
		}

		/// <summary>
		/// Leaves Pid and the duration unquoted as bare numbers. The application and user strings
		/// are also inserted without quotes.
		/// </summary>
		public override string ToString()
		{
			return $"{{ \"EventType\" : \"{EventType}\", " +
				   $"\"EventName\" : \"{EventName}\", " +
				   $"\"Pid\" : {Pid}," +
				   $"\"AppName\" : {Application}, " +
				   $"\"AppPath\" : {AppPath}, " +
				   $"\"User\" : {User}, " +
				   $"\"AppVendor\" : {AppPublisher}, " +
				   $"\"AppVersion\" : {AppVersion}, " +
				   $"\"UnresponsiveDuration\" : {AppUnresponsiveDuration} }}";
		}

		/// <summary>
		/// Turns the int Pid into a decimal string through Convert.ToString, so 4021 gives "4021"
		/// under process_id.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_name", EventName },
				{ "event_type", EventType },
				{ "event_status", EventStatus },
				{ "publisher", AppPublisher},
				{ "version", AppVersion},
				{ "application", Application},
				{ "app_path", AppPath},
				{ "process_id", Convert.ToString(Pid) },
				{ "duration_millis", Convert.ToString(AppUnresponsiveDuration) },
				{ "user", User}
			};
		}
	}

	/// <summary>
	/// Holds a static inventory snapshot of the device. It defines no EventName, so DataDictionary
	/// carries event_type but no event_name key.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class AssetEvent : IIntelligenceEvent
	{
		public string EventType => "asset_info";
		public string Processor { get; set; }
		public string FirmwareVersion { get; set; }
		public string SystemType { get; set; }
		public string TimeZone { get; set; }
		public ulong MemoryBytes { get; set; }
		public double DiskFreeSpace { get; set; }
		public float DiskFreeSpacePercentage { get; set; }

		/// <summary>
		/// Fills every property from the native getters, including both disk figures, which keep
		/// whatever unit the native side reports.
		/// </summary>
		public static AssetEvent FromNative(AssetEventData native)
		{
			return new AssetEvent
			{
				Processor = native.GetProcessor(),
				FirmwareVersion = native.GetFirmwareVersion(),
				SystemType = native.GetSystemType(),
				TimeZone = native.GetTimeZone(),
				MemoryBytes = native.GetMemoryBytes(),
				DiskFreeSpace = native.GetDiskFreeSpace(),
				DiskFreeSpacePercentage = native.GetDiskFreeSpacePercentage()
			};
		}

		public override string ToString()
		{
			return $"{{ \"EventType\" : \"{EventType}\", " +
				   $"\"Processor\" : {Processor}, " +
				   $"\"FirmwareVersion\" : {FirmwareVersion}, " +
				   $"\"SystemType\" : {SystemType}, " +
				   $"\"TimeZone\" : {TimeZone}, " +
				   $"\"MemoryBytes\" : {MemoryBytes}, " +
				   $"\"DiskFreeSpace\": {DiskFreeSpace}, " +
				   $"\"DiskFreeSpacePercentage\": {DiskFreeSpacePercentage} }}";
		}

		/// <summary>
		/// Publishes FirmwareVersion under bios_version and DiskFreeSpace under
		/// logicaldisk_free_space_mbytes. The double is converted as it is, with no scaling here.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_type", EventType},
				{ "processor", Processor},
				{ "bios_version", FirmwareVersion},
				{ "system_type", SystemType},
				{ "time_zone", TimeZone},
				{ "physical_memory_bytes", Convert.ToString(MemoryBytes) },
				{ "logicaldisk_free_space_mbytes", Convert.ToString(DiskFreeSpace) },
				{ "logicaldisk_free_space_percentage", Convert.ToString(DiskFreeSpacePercentage) }
			};
		}
	}

	/// <summary>
	/// Holds a device-wide sample with exactly three GPU slots as numbered properties rather than a
	/// list. An unused slot keeps a null name and 0 usage.
	/// </summary>
	public class DeviceResourceConsumerEvent : IIntelligenceEvent
	{
		public ulong Timestamp { get; set; }
		public string EventType => "resource_consumption";
		public string EventName => "device_resource_consumption";
		public float CpuUsagePercent { get; set; }
		public float MemoryUsagePercent { get; set; }
		public ulong DiskIOBytesPerSec { get; set; }
		public ulong NetworkInterfaceBytesPerSec { get; set; }

		public float GpuUsagePercent0 { get; set; }
		public float GpuUsagePercent1 { get; set; }
		public float GpuUsagePercent2 { get; set; }
		public string GpuName0 { get; set; }
		public string GpuName1 { get; set; }
		public string GpuName2 { get; set; }

		/// <summary>
		/// Uses lowercase event_type and event_name labels and quotes every value. It includes all
		/// three GPU slots whether they are filled or not.
		/// </summary>
		public override string ToString()
		{
			return "{\"event_type\" : \"" + EventType + "\", \"event_name\" : \"" + EventName + "\", " +
				$"\"deem_event_time\" : \"{Timestamp}\", " +
				$"\"{AttributeNames.ProcessorUsagePercentage}\" : \"{CpuUsagePercent}\" " +
				$"\"{AttributeNames.MemoryUsagePercentage}\" : \"{MemoryUsagePercent}\" " +
				$"\"{AttributeNames.DiskIOBytesSec}\" : \"{DiskIOBytesPerSec}\" " +
				$"\"{AttributeNames.NetworkInterfaceBytesSec}\" : \"{NetworkInterfaceBytesPerSec}\" " +
				$"\"{AttributeNames.GpuName0}\" : \"{GpuName0}\" " +
				$"\"{AttributeNames.GpuUsagePercentage0}\" : \"{GpuUsagePercent0}\" " +
				$"\"{AttributeNames.GpuName1}\" : \"{GpuName1}\" " +
				$"\"{AttributeNames.GpuUsagePercentage1}\" : \"{GpuUsagePercent1}\" " +
				$"\"{AttributeNames.GpuName2}\" : \"{GpuName2}\" " +
				$"\"{AttributeNames.GpuUsagePercentage2}\" : \"{GpuUsagePercent2}\" " +
				$"}}";
		}

		/// <summary>
		/// Always writes all three GPU slots. On a device with one GPU, slots 1 and 2 therefore
		/// appear with null names and "0" usage.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_name", EventName },
				{ "event_type", EventType},
				{ "deem_event_time", Convert.ToString(Timestamp) },
				{ AttributeNames.ProcessorUsagePercentage, Convert.ToString(CpuUsagePercent) },
				{ AttributeNames.MemoryUsagePercentage,  Convert.ToString(MemoryUsagePercent) },
				{ AttributeNames.DiskIOBytesSec, Convert.ToString(DiskIOBytesPerSec) },
				{ AttributeNames.NetworkInterfaceBytesSec, Convert.ToString(NetworkInterfaceBytesPerSec) },
				{ AttributeNames.GpuName0, GpuName0 },
				{ AttributeNames.GpuUsagePercentage0, Convert.ToString(GpuUsagePercent0) },
				{ AttributeNames.GpuName1, GpuName1 },
				{ AttributeNames.GpuUsagePercentage1, Convert.ToString(GpuUsagePercent1) },
				{ AttributeNames.GpuName2, GpuName2 },
				{ AttributeNames.GpuUsagePercentage2, Convert.ToString(GpuUsagePercent2) }
			};
		}
	}

	/// <summary>
	/// Holds a performance-counter snapshot. The constructor stamps the creation time as UTC Unix
	/// milliseconds, so a directly constructed instance still has a timestamp.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class DevicePerfEvent : IIntelligenceEvent
	{
		public DevicePerfEvent()
		{
			Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		public long Timestamp { get; set; }

		public string EventType => "device_performance";
		public string EventName => "Performance Counters";

		public float CPUUserPercent { get; set; }
		public float CPUIdlePercent { get; set; }
		public float CPUSystemPercent { get; set; }
		public float CPUTotalTime { get; set; }
		public List<GpuPerfInfo> GPUPerfInfos { get; set; }
		public uint NetworkTotalInboundErrors { get; set; }
		public uint NetworkTotalOutboundErrors { get; set; }
		public ulong DiskTotalReadFrequency { get; set; }
		public ulong DiskTotalWriteFrequency { get; set; }
		public double DiskTotalFreeSpaceMBs { get; set; }
		public ulong MemoryCommitedBytesInUse { get; set; }
		public float MemoryPagingFileUsage { get; set; }
		public float MemoryUsagePercent { get; set; }
		public ulong ThermalZoneInformationZoneTemperature { get; set; }
		public List<BatteryPerfInfo> BatteryPerfInfos { get; set; }

		/// <summary>
		/// Serializes the GPU list using the JsonProperty names, giving text like
		/// [{"name":"X","usage":40}]. A null list serializes to "null", and any serializer
		/// exception is swallowed, returning an empty string.
		/// </summary>
		public string GpuPerfInfosJson
		{
			get
			{
				try
				{
					return JsonConvert.SerializeObject(GPUPerfInfos);
				}
				catch
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Copies the flat CPU, network, disk, memory and thermal figures, then rebuilds the GPU
		/// and battery lists from the native arrays. Both lists are non-null when it returns, even
		/// when the counts are 0.
		/// </summary>
		public static DevicePerfEvent FromNative(DevicePerfEventData native)
		{
			var evt = new DevicePerfEvent();
			evt.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			evt.CPUUserPercent = native.CpuUtilization.UserPercent;
			evt.CPUIdlePercent = native.CpuUtilization.IdlePercent;
			evt.CPUSystemPercent = native.CpuUtilization.SystemPercent;
			evt.CPUTotalTime = native.CpuUtilization.TotalTime;
			evt.GPUPerfInfos = new List<GpuPerfInfo>();

			// The native list must hold at least GpuCount entries, or the indexer below goes out
			// of range.
			for (var i = 0; i < native.GpuCount; i++)
			{
				var info = new GpuPerfInfo
				{
					Name = native.GpuUtilizationList[i].Model,
					Usage = native.GpuUtilizationList[i].Utilization
				};
				evt.GPUPerfInfos.Add(info);
			}

			evt.NetworkTotalInboundErrors = native.NetworkUtilization.InErrors;
			evt.NetworkTotalOutboundErrors = native.NetworkUtilization.OutErrors;
			evt.DiskTotalReadFrequency = native.DiskUtilization.ReadFrequency;
			evt.DiskTotalWriteFrequency = native.DiskUtilization.WriteFrequency;
			evt.DiskTotalFreeSpaceMBs = native.DiskUtilization.TotalFreeSpaceMBs;
			evt.MemoryCommitedBytesInUse = native.MemoryUtilization.CommittedBytesInUse;
			evt.MemoryPagingFileUsage = native.MemoryUtilization.PagingFileUsage;
			evt.MemoryUsagePercent = native.MemoryUtilization.UsagePercent;
			evt.ThermalZoneInformationZoneTemperature = native.ThermalUtilization.CpuTemperature;
			evt.BatteryPerfInfos = new List<BatteryPerfInfo>();
			// Follows the same pattern as the GPU loop: BatteryCount decides how many
			// BatteryUtilization entries are read, and CapacityRemaining becomes
			// RemainingCapacity.
			for (var i = 0; i < native.BatteryCount; i++)
			{
				var info = new BatteryPerfInfo
				{
					ChargeRate = native.BatteryUtilization[i].ChargeRate,
					DischargeRate = native.BatteryUtilization[i].DischargeRate,
					RemainingCapacity = native.BatteryUtilization[i].CapacityRemaining
				};
				evt.BatteryPerfInfos.Add(info);
			}

			return evt;
		}

		/// <summary>
		/// Turns each list into its items' ToString text joined by ", ", or "NA" when the list is
		/// empty. It reads Count directly, so both lists must be non-null; FromNative guarantees
		/// this, but a plain new DevicePerfEvent() does not.
		/// </summary>
		public override string ToString()
		{
			var strGpuPerfInfos = GPUPerfInfos.Count > 0 ? string.Empty : "\"NA\"";
			strGpuPerfInfos = GPUPerfInfos.Aggregate(strGpuPerfInfos, (current, gpuPerfInfo) => current + gpuPerfInfo + ", ");
			// TrimEnd removes every trailing comma and space, which drops the separator left by
			// the last Aggregate step. For example, two GPUs build "{A}, {B}, " and trim to "{A},
			// {B}". Item text ends in "}" and the empty case ends in a quote, so neither is cut.
			char[] seps = { ',', ' ' };
			strGpuPerfInfos = strGpuPerfInfos.TrimEnd(seps);

			var strBatteryPerfInfos = BatteryPerfInfos.Count > 0 ? string.Empty : "\"NA\"";
			strBatteryPerfInfos = BatteryPerfInfos.Aggregate(strBatteryPerfInfos, (current, batteryPerfInfo) => current + batteryPerfInfo + ", ");
			strBatteryPerfInfos = strBatteryPerfInfos.TrimEnd(seps);

			return "{\"EventType\" : \"" + EventType + "\", \"EventName\" : \"" + EventName + "\", " +
			       $"\"CPUUserPercent\" : \"{CPUUserPercent}\", " +
			       $"\"CPUSystemPercent\" : \"{CPUSystemPercent}\", " +
			       $"\"CPUIdlePercent\" : \"{CPUIdlePercent}\", " +
			       $"\"CPUTotalTime\" : \"{CPUTotalTime}\", " +
			       $"\"GPUPerfInfos\" : " + strGpuPerfInfos + " " +
			       $"\"NetworkTotalInboundErrors\" : \"{NetworkTotalInboundErrors}\", " +
			       $"\"NetworkTotalOutboundErrors\" : \"{NetworkTotalOutboundErrors}\", " +
			       $"\"DiskTotalReadFrequency\" : \"{DiskTotalReadFrequency}\", " +
			       $"\"DiskTotalWriteFrequency\" : \"{DiskTotalWriteFrequency}\", " +
			       $"\"DiskTotalFreeSpaceMBs\" : \"{DiskTotalFreeSpaceMBs}\", " +
			       $"\"MemoryCommitedBytesInUse\" : \"{MemoryCommitedBytesInUse}\", " +
			       $"\"MemoryPagingFileUsage\" : \"{MemoryPagingFileUsage}\", " +
			       $"\"MemoryUsagePercent\" : \"{MemoryUsagePercent}\", " +
			       $"\"ThermalZoneInformationZoneTemperature\" : \"{ThermalZoneInformationZoneTemperature}\", " +
			       $"\"BatteryPerfInfos\" : \"" + strBatteryPerfInfos + "\", " +
			       "}";
		}

		/// <summary>
		/// Starts with the fixed CPU, network, disk, memory and thermal counters. It then adds
		/// per-GPU keys and summed battery values with indexer assignment.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			var dict = new Dictionary<string, string>
			{
				{ "event_name", EventName },
				{ "event_type", EventType},
				{ AttributeNames.ProcessorTotalUserTotalTime, Convert.ToString(CPUUserPercent) },
				{ AttributeNames.ProcessorTotalIdleTotalTime,  Convert.ToString(CPUIdlePercent) },
				{ AttributeNames.ProcessorTotalPrivilegedTotalTime, Convert.ToString(CPUSystemPercent) },
				{ AttributeNames.ProcessorTotalProcessorTotalTime,  Convert.ToString(CPUTotalTime) },
				{ AttributeNames.NetworkInterfacePacketsInboundErrors,  Convert.ToString(NetworkTotalInboundErrors) },
				{ AttributeNames.NetworkInterfacePacketsOutboundErrors,  Convert.ToString(NetworkTotalOutboundErrors) },
				{ AttributeNames.DiskTotalReadFrequency,  Convert.ToString(DiskTotalReadFrequency) },
				{ AttributeNames.DiskTotalWriteFrequency,  Convert.ToString(DiskTotalWriteFrequency) },
				{ AttributeNames.DiskTotalFreeSpaceMBs, Convert.ToString(DiskTotalFreeSpaceMBs) },
				{ AttributeNames.MemoryCommitedBytesInUse,  Convert.ToString(MemoryCommitedBytesInUse) },
				{ AttributeNames.MemoryPagingFileUsage,  Convert.ToString(MemoryPagingFileUsage) },
				{ AttributeNames.MemoryUsagePercent,  Convert.ToString(MemoryUsagePercent) },
				{ AttributeNames.ThermalZoneInformationZoneTemperature, Convert.ToString(ThermalZoneInformationZoneTemperature) }
			};

			// Gives GPU i two keys built from the prefixes plus its index, so the first GPU writes
			// GpuNamePrefix+"0" and GpuUsagePrefix+"0". The indexer overwrites an existing key
			// instead of throwing on a duplicate.
			for (var i = 0; i < GPUPerfInfos.Count; i++)
			{
				dict[$"{AttributeNames.GpuNamePrefix}{i}"] = GPUPerfInfos[i].Name;
				dict[$"{AttributeNames.GpuUsagePrefix}{i}"] = Convert.ToString(GPUPerfInfos[i].Usage);
			}

			// Sums the batteries rather than listing them. Remaining capacities of 3000 and 2000
			// give 5000, and with no batteries all three values are written as "0". The ulong sum
			// wraps on overflow in the default unchecked context.
			float chargeRate = 0;
			float dischargeRate = 0;
			ulong remainingCapacity = 0;
			foreach (var batteryPerfInfo in BatteryPerfInfos)
			{
				chargeRate += batteryPerfInfo.ChargeRate;
				dischargeRate += batteryPerfInfo.DischargeRate;
				remainingCapacity += batteryPerfInfo.RemainingCapacity;
			}

			dict[AttributeNames.BatteryStatusChargeRate] = Convert.ToString(chargeRate);
			dict[AttributeNames.BatteryStatusDischargeRate] = Convert.ToString(dischargeRate);
			dict[AttributeNames.BatteryStatusRemainingCapacity] = Convert.ToString(remainingCapacity);

			return dict;
		}

		/// <summary>
		/// Holds one GPU reading. The JsonProperty attributes give the lowercase names used by
		/// GpuPerfInfosJson, while ToString and DataDictionary use their own capitalised keys.
		/// </summary>
		public class GpuPerfInfo : IIntelligenceEvent
		{
			[JsonProperty(PropertyName = "name")]
			public string Name { get; set; }
			[JsonProperty(PropertyName = "usage")]
			public uint Usage { get; set; }

			public override string ToString()
			{
				return "{\"Name\" : \"" + Name + "\", " +
				       $"\"Usage\" : \"{Usage}\" " +
				       "}";
			}

			public Dictionary<string, string> DataDictionary()
			{
				return new Dictionary<string, string>
				{
					{ "Name", Name },
					{ "Usage", Convert.ToString(Usage) }
				};
			}
		}

		/// <summary>
		/// Holds one battery reading. DevicePerfEvent.ToString embeds this ToString text, while
		/// DevicePerfEvent.DataDictionary only adds these fields into its totals.
		/// </summary>
		public class BatteryPerfInfo : IIntelligenceEvent
		{
			public float ChargeRate { get; set; }
			public float DischargeRate { get; set; }
			public ulong RemainingCapacity { get; set; }

			public override string ToString()
			{
				return "{" +
				       $"\"ChargeRate\" : \"{ChargeRate}\", " +
				       $"\"DischargeRate\" : \"{DischargeRate}\" " +
				       $"\"RemainingCapacity\" : \"{RemainingCapacity}\" " +
				       "}";
			}

			public Dictionary<string, string> DataDictionary()
			{
				return new Dictionary<string, string>
				{
					{ "ChargeRate", Convert.ToString(ChargeRate) },
					{ "DischargeRate", Convert.ToString(DischargeRate) },
					{"RemainingCapacity", Convert.ToString(RemainingCapacity) }
				};
			}
		}
	}

	/// <summary>
	/// Holds one process lifecycle event. The constructor sets the timestamp, an empty Path and an
	/// empty Args array, so a new instance starts with neither of them null. FromNative does not
	/// set Application, so it stays null unless a caller assigns it before DataDictionary.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class ProcessEvent : IIntelligenceEvent
	{
		public ProcessEvent()
		{
			Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			Path = string.Empty;
			Args = Array.Empty<string>();
		}
		public string EventTypeString => "apps";
		public long Timestamp { get; set; }
		public ProcessEventsDefs EventType { get; set; }
		public int ProcessType { get; set; }
		public int Pid { get; set; }
		public int ParentPid { get; set; }
		public int Uid { get; set; }
		public int Ruid { get; set; }
		public int Sid { get; set; }
		public string Path { get; set; }
		public string[] Args { get; set; }
		public int ExitCode { get; set; }
		public string UserName { get; set; }
		public string Publisher { get; set; }
		public string Version { get; set; }

		public string Application { get; set; }

		/// <summary>
		/// Casts the native integer straight to ProcessEventsDefs, so an unrecognised number still
		/// yields a value, which both name methods then map to an empty string. String getters that
		/// return null are replaced with empty strings, but Args is kept exactly as GetArgs returns
		/// it.
		/// </summary>
		public static ProcessEvent FromNative(ProcessEventData native)
		{
			return new ProcessEvent
			{
				Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				EventType = (ProcessEventsDefs)native.EventType,
				ProcessType = native.ProcessType,
				Pid = native.Pid,
				ParentPid = native.ParentId,
				Path = native.GetPath() ?? string.Empty,
				Ruid = native.Ruid,
				Uid = native.Uid,
				Sid = native.Sid,
				ExitCode = native.ExitCode,
				Args = native.GetArgs(),
				UserName = native.GetUserName() ?? string.Empty,
				Publisher = native.GetPublisher() ?? string.Empty,
				Version = native.GetVersion() ?? string.Empty
			};
		}

		/// <summary>
		/// Maps the four lifecycle states to display names. Any other EventType leaves the initial
		/// empty string.
		/// </summary>
		public string GetEventName()
		{
			var eventName = string.Empty;

			switch (EventType)
			{
				case ProcessEventsDefs.PE_PROCESS_STARTED: eventName = "Application Start"; break;
				case ProcessEventsDefs.PE_PROCESS_ENDED: eventName = "Application Exit"; break;
				case ProcessEventsDefs.PE_PROCESS_ACTIVATED: eventName = "Application Foreground"; break;
				case ProcessEventsDefs.PE_PROCESS_DEACTIVATED: eventName = "Application Background"; break;
			}

			return eventName;
		}

		/// <summary>
		/// Groups the states in pairs: start and end share one log name, and foreground and
		/// background share another. Any other value yields an empty string.
		/// </summary>
		public string GetLogName()
		{
			var logName = string.Empty;

			switch (EventType)
			{
				case ProcessEventsDefs.PE_PROCESS_STARTED:
				case ProcessEventsDefs.PE_PROCESS_ENDED: logName = "macos_app_start_stop_correlated"; break;
				case ProcessEventsDefs.PE_PROCESS_ACTIVATED:
				case ProcessEventsDefs.PE_PROCESS_DEACTIVATED: logName = "macos_app_foreground_background"; break;
			}

			return logName;
		}

		/// <summary>
		/// Takes event_name from GetEventName, so an unmapped EventType produces an empty
		/// event_name. event_status is "complete" for every state, including exit.
		/// </summary>
		public Dictionary<string, string> DataDictionary()
		{
			return new Dictionary<string, string>
			{
				{ "event_name", GetEventName() },
				{ "event_type", EventTypeString},
				{ "event_status", "complete" },
				{ "trigger_time", Convert.ToString(Timestamp) },
				{ "application", Application},
				{ "app_path", Path},
				{ "publisher", Publisher},
				{ "version", Version},
				{ "user", UserName},
				{ "process_id", Convert.ToString(Pid) }
			};
		}

		/// <summary>
		/// Interpolation prints EventType as its enum member name, or as the number when the value
		/// is undefined. DataDictionary instead uses the display name.
		/// </summary>
		public override string ToString()
		{
			return $"{{ \"EventName\" : \"{EventType}\", \"Path\" : \"{Path}\", \"Pid\" : {Pid}, \"ParentPid\" : {ParentPid}, \"Uid\" : {Uid}, \"Sid\" : {Sid}, \"Timestamp\" : {Timestamp} }}";
		}

		/// <summary>
		/// Uses a structured logging template: the named placeholders bind to the arguments by
		/// position, and doubled braces become literal braces in the rendered message.
		/// </summary>
		public void LogNewEvent(Microsoft.Extensions.Logging.ILogger logger)
		{
			logger.LogInformation("New process event: \"{{ \"EventName\" : \"{EventType}\", \"Path\" : {Path}, \"Pid\" : {Pid}, \"ParentPid\" : {ParentPid}, \"Uid\" : {Uid}, \"Sid\" : {Sid}, \"Timestamp\" : {Timestamp} }}\"", EventType, Path, Pid, ParentPid, Uid, Sid, Timestamp);
		}
	}
}
