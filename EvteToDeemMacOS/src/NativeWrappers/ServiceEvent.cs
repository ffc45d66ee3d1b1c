/*
 * Turns a native service event into a flat IIntelligenceEvent record. FromNative copies the
 * ServiceEventData fields, and GetEventName maps the numeric Type to a display name.
 * DataDictionary emits string pairs and adds a process id only for types above ServiceRemoved.
 */
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <summary>
/// Kinds of service event, as the native library numbers them in ServiceEventData.EventType; only
/// the kinds after ServiceRemoved carry a process id.
/// </summary>
public enum ServiceEventType
{
  /// <summary>
  /// These values run from 0 to 3 in declaration order, and DataDictionary's numeric comparison
  /// depends on that order.
  /// </summary>
  ServiceInstalled,
  ServiceRemoved,
  ServiceStarted,
  ServiceExited
}

public class ServiceEvent : IIntelligenceEvent
{
  public string EventType => "services";
  public string EventStatus => "complete";
  public int Type { get; set; }
  public ulong TriggerTime { get; set; }
  public string? ImageName { get; set; }
  public string? ServiceName { get; set; }
  public int Pid { get; set; }
  public string? UserName { get; set; }

  public static ServiceEvent FromNative(ServiceEventData native)
  {
    return new ServiceEvent
    {
      ServiceName = native.GetServiceName(),
      ImageName = native.GetImageName(),
      UserName = native.GetUserName(),
      TriggerTime = native.Timestamp,
      Type = native.EventType,
      Pid = native.Pid
    };
  }

  public string GetEventName()
  {
    var eventName = string.Empty;
    // There is no default case, so an unmapped Type gives an empty name.
    switch((ServiceEventType)Type) {
      case ServiceEventType.ServiceInstalled:
        eventName = "Service Installed";
        break;
      case ServiceEventType.ServiceRemoved:
        eventName = "Service Removed";
        break;
      case ServiceEventType.ServiceStarted:
        eventName = "Service Started";
        break;
      case ServiceEventType.ServiceExited:
        eventName = "Service Ended";
        break;
    }

    return eventName;
  }

  public Dictionary<string, string> DataDictionary()
  {
    var dict = new Dictionary<string, string>()
    {
      ["event_name"] = GetEventName(),
      ["event_type"] = EventType,
      ["event_status"] = EventStatus,
      ["image_name"] = ImageName!,
      ["service_name"] = ServiceName!,
      ["user"] = UserName!,
      ["trigger_time"] = Convert.ToString(TriggerTime)
    };
    // With the enum order, ServiceStarted (2) and ServiceExited (3) pass this test, and so would
    // any larger unmapped number, while 0 and 1 leave out process_id.
    if (Type > (int)ServiceEventType.ServiceRemoved) {
      dict["process_id"] = Convert.ToString(Pid);
    }

    return dict;
  }

  public override string ToString()
  {
    return $"{{ \"EventType\" : \"{EventType}\", " +
           $"\"EventName\" : \"{GetEventName()}\", " +
           $"\"ServiceName\" : {ServiceName}, " +
           $"\"ImageName\" : {ImageName} }}";
  }
}
