/*
 * Converts one native resource-consumption sample into a device-level record and a list of per-app
 * records, all stamped with the sample's timestamp. FromNative copies values out of
 * ResourceConsumerEventData and its nested device and per-app entries. ToString joins the device
 * record and every app record into one JSON-style string.
 */
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers;

public class ResourceConsumerEvent
{
  /// <summary>
  /// Both properties stay null until they are assigned; FromNative always sets both.
  /// </summary>
  public List<AppResourceConsumerEvent> AppConsumerEvents { get; set; } = default!;
  public DeviceResourceConsumerEvent DeviceConsumerEvent { get; set; } = default!;

  public static ResourceConsumerEvent FromNative(ResourceConsumerEventData native)
  {
    var deviceConsumerEvent = new DeviceResourceConsumerEvent()
    {
      Timestamp = native.TimeStamp,
      CpuUsagePercent = native.DeviceResourceConsumer.CpuUsagePercent,
      MemoryUsagePercent = native.DeviceResourceConsumer.MemoryUsagePercent,
      DiskIOBytesPerSec = native.DeviceResourceConsumer.DiskIOBytesPerSec,
      NetworkInterfaceBytesPerSec = native.DeviceResourceConsumer.NetworkInterfaceBytesPerSec,
      GpuName0 = native.DeviceResourceConsumer.GetGpuName0(),
      GpuUsagePercent0 = native.DeviceResourceConsumer.GpuUsagePercent0,
      GpuName1 = native.DeviceResourceConsumer.GetGpuName1(),
      GpuUsagePercent1 = native.DeviceResourceConsumer.GpuUsagePercent1,
      GpuName2 = native.DeviceResourceConsumer.GetGpuName2(),
      GpuUsagePercent2 = native.DeviceResourceConsumer.GpuUsagePercent2,
    };

    var appConsumers = new List<AppResourceConsumerEvent>();
    // A count of zero gives an empty list, never a null one.
    for (var idx = 0; idx < native.AppResourceConsumerCount; idx++)
    {
      var appConsumerEvent = new AppResourceConsumerEvent()
      {
        Timestamp = native.TimeStamp,
        ProcessCount = native.AppResourceConsumerList[idx].ProcessCount,
        CpuUsagePercent = native.AppResourceConsumerList[idx].CpuUsagePercent,
        MemoryUsagePercent = native.AppResourceConsumerList[idx].MemoryUsagePercent,
        GpuUsagePercent0 = native.AppResourceConsumerList[idx].GpuUsagePercent0,
        GpuUsagePercent1 = native.AppResourceConsumerList[idx].GpuUsagePercent1,
        GpuUsagePercent2 = native.AppResourceConsumerList[idx].GpuUsagePercent2,
        DiskIOBytesPerSec = native.AppResourceConsumerList[idx].DiskIOBytesPerSec,
        NetworkInterfaceBytesPerSec = native.AppResourceConsumerList[idx].NetworkInterfaceBytesPerSec,
        User = native.AppResourceConsumerList[idx].GetUser(),
        PackageName = native.AppResourceConsumerList[idx].GetPackageName()
      };
      appConsumers.Add(appConsumerEvent);
    }

    return new ResourceConsumerEvent
    {
      DeviceConsumerEvent = deviceConsumerEvent,
      AppConsumerEvents = appConsumers,
    };
  }

  public override string ToString()
  {
    // With no apps, the text starts as "NA" and aggregation adds nothing. Otherwise each app's
    // ToString is followed by ", ", and the trailing comma and space are trimmed, so two apps A
    // and B give "A, B".
    var appsConsumersString = (AppConsumerEvents.Count > 0) ? string.Empty : "\"NA\"";
    var charsToTrim = new[] { ',', ' ' };
    appsConsumersString = AppConsumerEvents.Aggregate(appsConsumersString, (current, appConsumer) => $"{current}{appConsumer}, ").TrimEnd(charsToTrim);

    // DeviceConsumerEvent is inserted through its own ToString, and the count is written before
    // the joined app list.
    return "{\"EventType\" : \"resource_consumption\", \"EventName\" : \"resource_consumer_composite\", \"DeviceConsumerEvent\" : \"" + DeviceConsumerEvent + "\", " +
        $"\"AppConsumerEventsCount\" : \"{AppConsumerEvents.Count}\" " +
        "\"AppConsumerEvents\" : \"" + appsConsumersString + "\" }";
  }
}
