/*
 * These are sequential structs with 4-byte packing that mirror native network-adapter and L2
 * network-event records, together with the managed event classes built from them. Each struct
 * holds raw pointers to native strings plus numeric fields, and its getters turn each pointer into
 * a string, with fallbacks when it is null. NetworkAdapterEvent.FromNative and
 * NetworkEvent.FromNative copy those values into plain properties. DataDictionary then emits
 * string key/value pairs, and which pairs appear depends on the event kind and on whether NicType
 * is exactly "Wireless".
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.Targets.Intelligence;

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <summary>
/// Sequential layout with Pack = 4 maps fields by position, so field order, count and size must
/// match the native record exactly. Inserting, removing or resizing one field shifts every field
/// after it. The string pointers are only read and never freed here, so the native side owns their
/// memory.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct NetworkAdapterData
{
  readonly IntPtr _nicDescription;

  readonly IntPtr _nicManufacturer;
  readonly IntPtr _nicModel;
  readonly IntPtr _nicType;
  readonly IntPtr _driverName;
  readonly IntPtr _driverProvider;
  readonly IntPtr _driverVersion;

  /// <summary>
  /// Raw 64-bit values that the date getters return without conversion; their unit is whatever the
  /// native side writes.
  /// </summary>
  [MarshalAs(UnmanagedType.U8)]
  ulong _driverPublishedDate;

  [MarshalAs(UnmanagedType.U8)]
  ulong _driverInstallDate;

  /// <summary>
  /// A 32-bit native flag that GetDriverProblem turns into a bool, with any nonzero value read as
  /// true.
  /// </summary>
  [MarshalAs(UnmanagedType.U4)]
  int _driverProblem;

  readonly IntPtr _driverProblemDescription;

  readonly IntPtr _physicalAddress;

  /// <summary>
  /// Marshal.PtrToStringAnsi returns null for a zero pointer, so this getter and the others like it
  /// return an empty string when the native side leaves the field unset.
  /// </summary>
  public string GetNicDescription() => Marshal.PtrToStringAnsi(_nicDescription) ?? string.Empty;
  /// <summary>
  /// A null pointer and a zero-length string both fall back to "Unknown". Any string of one or more
  /// characters is returned as it is; for example, "" gives "Unknown" and "X" gives "X".
  /// GetNicModel below follows the same rule.
  /// </summary>
  public string GetNicManufacturer() => (Marshal.PtrToStringAnsi(_nicManufacturer) ?? string.Empty) is var manufacturer && manufacturer.Length >= 1 ? manufacturer : "Unknown";
  public string GetNicModel() => (Marshal.PtrToStringAnsi(_nicModel) ?? string.Empty) is var model && model.Length >= 1 ? model : "Unknown";
  public string GetNicType() => Marshal.PtrToStringAnsi(_nicType) ?? string.Empty;
  public string GetDriverName() => Marshal.PtrToStringAnsi(_driverName) ?? string.Empty;
  public string GetDriverProvider() => Marshal.PtrToStringAnsi(_driverProvider) ?? string.Empty;
  public string GetDriverVersion() => Marshal.PtrToStringAnsi(_driverVersion) ?? string.Empty;
  public string GetDriverProblemDescription() => Marshal.PtrToStringAnsi(_driverProblemDescription) ?? string.Empty;
  public string GetPhysicalAddress() => Marshal.PtrToStringAnsi(_physicalAddress) ?? string.Empty;
  public ulong GetDriverPublishedDate() => _driverPublishedDate;
  public ulong GetDriverInstallDate() => _driverInstallDate;
  public bool GetDriverProblem() => _driverProblem != 0;
}

/// <summary>
/// Adapter identity fields that NetworkEvent.FromNative reads through NetEventL2Data.CommonInfo for
/// every L2 event kind.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct NetEventCommonData
{
  readonly IntPtr _nicDescription;
  readonly IntPtr _l2ConnectionBreadcrumb;
  readonly IntPtr _physicalAddress;
  readonly IntPtr _nicType;

  public string GetNicDescription() => Marshal.PtrToStringAnsi(_nicDescription) ?? string.Empty;
  public string GetL2ConnectionBreadcrumb() => Marshal.PtrToStringAnsi(_l2ConnectionBreadcrumb) ?? string.Empty;
  public string GetPhysicalAddress() => Marshal.PtrToStringAnsi(_physicalAddress) ?? string.Empty;
  public string GetNicType() => Marshal.PtrToStringAnsi(_nicType) ?? string.Empty;
}

/// <summary>
/// Four 32-bit flags come first and eight string pointers follow, so the native record must use the
/// same order. Address, DNS and gateway lists are returned as single strings and are not split
/// here.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct NetEventIPData
{
  [MarshalAs(UnmanagedType.U4)]
  readonly int _ipv4Enabled;

  [MarshalAs(UnmanagedType.U4)]
  readonly int _ipv4DhcpEnabled;

  [MarshalAs(UnmanagedType.U4)]
  readonly int _ipv6Enabled;

  [MarshalAs(UnmanagedType.U4)]
  readonly int _ipv6DhcpEnabled;

  readonly IntPtr _ipv4Addresses;
  readonly IntPtr _ipv4DnsServers;
  readonly IntPtr _ipv4Gateways;
  readonly IntPtr _ipv4DhcpServer;
  readonly IntPtr _ipv6Addresses;
  readonly IntPtr _ipv6DnsServers;
  readonly IntPtr _ipv6Gateways;
  readonly IntPtr _ipv6DhcpServer;

  /// <summary>
  /// Each flag getter reads nonzero as enabled; for example, 0 gives false and 1 gives true.
  /// </summary>
  public bool Ipv4Enabled() => _ipv4Enabled != 0;
  public bool Ipv4DhcpEnabled() => _ipv4DhcpEnabled != 0;
  public bool Ipv6Enabled() => _ipv6Enabled != 0;
  public bool Ipv6DhcpEnabled() => _ipv6DhcpEnabled != 0;
  public string Ipv4Addresses() => Marshal.PtrToStringAnsi(_ipv4Addresses) ?? string.Empty;
  public string Ipv4Gateways() => Marshal.PtrToStringAnsi(_ipv4Gateways) ?? string.Empty;
  public string Ipv4DnsServers() => Marshal.PtrToStringAnsi(_ipv4DnsServers) ?? string.Empty;
  public string Ipv4DhcpServer() => Marshal.PtrToStringAnsi(_ipv4DhcpServer) ?? string.Empty;
  public string Ipv6Addresses() => Marshal.PtrToStringAnsi(_ipv6Addresses) ?? string.Empty;
  public string Ipv6DnsServers() => Marshal.PtrToStringAnsi(_ipv6DnsServers) ?? string.Empty;
  public string Ipv6Gateways() => Marshal.PtrToStringAnsi(_ipv6Gateways) ?? string.Empty;
  public string Ipv6DhcpServer() => Marshal.PtrToStringAnsi(_ipv6DhcpServer) ?? string.Empty;
}

/// <summary>
/// Basic Wi-Fi details. The float and int between the pointer groups must stay where they are,
/// because moving them changes where every later pointer is read.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct NetEventDot11BasicData
{
  readonly IntPtr _dot11Mode;
  readonly IntPtr _dot11AvailableModes;
  readonly IntPtr _dot11WifiGeneration;

  [MarshalAs(UnmanagedType.R4)]
  readonly float _dot11Frequency;

  [MarshalAs(UnmanagedType.U4)]
  readonly int _dot11Channel;

  readonly IntPtr _dot11Ssid;
  readonly IntPtr _dot11Bssid;
  readonly IntPtr _dot11BssIpv4address;
  readonly IntPtr _dot11BssAvailableModes;
  readonly IntPtr _dot11BssWifiGeneration;

  public string Dot11Mode() => Marshal.PtrToStringAnsi(_dot11Mode) ?? string.Empty;
  public string Dot11AvailableModes() => Marshal.PtrToStringAnsi(_dot11AvailableModes) ?? string.Empty;
  public string Dot11WifiGeneration() => Marshal.PtrToStringAnsi(_dot11WifiGeneration) ?? string.Empty;
  public string Dot11Ssid() => Marshal.PtrToStringAnsi(_dot11Ssid) ?? string.Empty;
  public string Dot11Bssid() => Marshal.PtrToStringAnsi(_dot11Bssid) ?? string.Empty;
  public string Dot11BssIpv4address() => Marshal.PtrToStringAnsi(_dot11BssIpv4address) ?? string.Empty;
  public string Dot11BssAvailableModes() => Marshal.PtrToStringAnsi(_dot11BssAvailableModes) ?? string.Empty;
  public string Dot11BssWifiGeneration() => Marshal.PtrToStringAnsi(_dot11BssWifiGeneration) ?? string.Empty;
  /// <summary>
  /// Frequency and channel are returned exactly as the native side wrote them, with no unit
  /// conversion.
  /// </summary>
  public float Dot11Frequency() => _dot11Frequency;
  public int Dot11Channel() => _dot11Channel;
}

/// <summary>
/// Wi-Fi security details. The native side's NetEventL2Data holds this record as Dot11SecurityInfo,
/// and NetworkEvent reads only the security standard from it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct NetEventDot11SecurityData
{
  /// <summary>
  /// Unlike the other flag fields, this one is a public raw int with no bool getter, so callers
  /// must read nonzero as set themselves.
  /// </summary>
  [MarshalAs(UnmanagedType.U4)]
  public int Dot11BssWpsEnabled;

  readonly IntPtr _dot11BssWpsModes;
  readonly IntPtr _dot11AuthType;
  readonly IntPtr _dot11Encryption;
  readonly IntPtr _dot11SecurityStandard;

  public string Dot11BssWpsModes() => Marshal.PtrToStringAnsi(_dot11BssWpsModes) ?? string.Empty;
  public string Dot11AuthType() => Marshal.PtrToStringAnsi(_dot11AuthType) ?? string.Empty;
  public string Dot11Encryption() => Marshal.PtrToStringAnsi(_dot11Encryption) ?? string.Empty;
  public string Dot11SecurityStandard() => Marshal.PtrToStringAnsi(_dot11SecurityStandard) ?? string.Empty;
}

/// <summary>
/// Kinds of L2 network event, as the native library numbers them in NetEventL2Data.EventType.
/// </summary>
public enum NetEventType
{
  /// <summary>
  /// Declaration order gives these members the values 0 to 3, so reordering them changes which
  /// native number maps to which kind and which DataDictionary branch runs.
  /// </summary>
  NetEventL2Connected,
  NetEventL2Disconnected,
  NetEventL2Reconfigured,
  NetEventL2Statistics
}

/// <summary>
/// Identity of one adapter, built from NetworkAdapterData. When FromNative builds it, none of the
/// string properties is null, because every getter supplies a default.
/// </summary>
public class NetworkAdapterEvent : IIntelligenceEvent
{
  public string EventType => "device_network_adapter";
  public string NicDescription { get; set; } = string.Empty;
  public string NicModel { get; set; } = string.Empty;
  public string NicType { get; set; } = string.Empty;
  public string PhysicalAddress { get; set; } = string.Empty;
  public string NicManufacturer { get; set; } = string.Empty;

  public static NetworkAdapterEvent FromNative(NetworkAdapterData native)
  {
    return new NetworkAdapterEvent
    {
      NicDescription = native.GetNicDescription(),
      NicModel = native.GetNicModel(),
      NicManufacturer = native.GetNicManufacturer(),
      NicType = native.GetNicType(),
      PhysicalAddress = native.GetPhysicalAddress()
    };
  }

  /// <summary>
  /// All six entries are always present. Every key except event_type comes from the
  /// NetworkAttributeName constants.
  /// </summary>
  public Dictionary<string, string> DataDictionary()
  {
    return new Dictionary<string, string>()
    {
      ["event_type"] = EventType,
      [NetworkAttributeName.NicDescription] = NicDescription,
      [NetworkAttributeName.NicModel] = NicModel,
      [NetworkAttributeName.NicManufacturer] = NicManufacturer,
      [NetworkAttributeName.NicType] = NicType,
      [NetworkAttributeName.PhysicalAddress] = PhysicalAddress
    };
  }

  /// <summary>
  /// Text form that uses doubled braces to print literal { and }. Only EventType and NicDescription
  /// are wrapped in quotes.
  /// </summary>
  public override string ToString()
  {
    return $"{{ \"EventType\" : \"{EventType}\", " +
           $"\"NicDescription\" : \"{NicDescription}\", " +
           $"\"NicType\" : {NicType}, " +
           $"\"PhysicalAddress\" : {PhysicalAddress}, " +
           $"\"NicModel\" : {NicModel}, " +
           $"\"NicManufacturer\" : {NicManufacturer} }}";
  }
}

/// <summary>
/// A flattened L2 network event. FromNative copies fields from every native sub-record, and
/// DataDictionary later picks only the ones that fit Type and NicType.
/// </summary>
public class NetworkEvent : IIntelligenceEvent
{
  public string EventType => "net_event";

  public string NicDescription { get; set; } = string.Empty;
  public string NicType { get; set; } = string.Empty;
  public string PhysicalAddress { get; set; } = string.Empty;
  public string ConnectionBreadcrumb { get; set; } = string.Empty;
  public string Dot11AvailableModes { get; set; } = string.Empty;
  public string Dot11Mode { get; set; } = string.Empty;
  public string Dot11SecurityStandard { get; set; } = string.Empty;
  public string Dot11Ssid { get; set; } = string.Empty;
  public string Ipv4Addresses { get; set; } = string.Empty;
  public string Ipv6Addresses { get; set; } = string.Empty;


  /// <summary>
  /// The raw native event number, which GetEventName and DataDictionary cast to NetEventType. A
  /// number outside 0 to 3 is kept as it is, but it produces no event name and no kind-specific
  /// fields.
  /// </summary>
  public int Type { get; set; }
  public int Dot11Channel { get; set; }
  public float Dot11Frequency { get; set; }
  public int Dot11Rssi { get; set; }
  public int Dot11SignalQuality { get; set; }
  public bool Ipv4Enabled { get; set; }
  public bool Ipv6Enabled { get; set; }
  public ulong L2RxAvgBps { get; set; }
  public ulong L2RxLinkSpeedBitsPs { get; set; }
  public ulong L2TxAvgBps { get; set; }
  public ulong L2TxLinkSpeedBitsPs { get; set; }

  /// <summary>
  /// Reads CommonInfo, Dot11BasicInfo, Dot11StatsInfo, Dot11SecurityInfo, IpInfo and L2StatsInfo
  /// whatever the event kind or adapter type. A wired adapter's event therefore still carries
  /// whatever Wi-Fi and statistics values the native side filled in.
  /// </summary>
  public static NetworkEvent FromNative(NetEventL2Data native)
  {
    return new NetworkEvent
    {
      Type = native.EventType,
      NicDescription = native.CommonInfo.GetNicDescription(),
      NicType = native.CommonInfo.GetNicType(),
      PhysicalAddress = native.CommonInfo.GetPhysicalAddress(),
      ConnectionBreadcrumb = native.CommonInfo.GetL2ConnectionBreadcrumb(),

      Dot11AvailableModes = native.Dot11BasicInfo.Dot11AvailableModes(),
      Dot11Frequency = native.Dot11BasicInfo.Dot11Frequency(),
      Dot11Channel = native.Dot11BasicInfo.Dot11Channel(),
      Dot11Mode = native.Dot11BasicInfo.Dot11Mode(),

      Dot11Rssi = native.Dot11StatsInfo.Dot11Rssi,

      Dot11SecurityStandard = native.Dot11SecurityInfo.Dot11SecurityStandard(),

      Dot11SignalQuality = native.Dot11StatsInfo.Dot11SignalQuality,
      Dot11Ssid = native.Dot11BasicInfo.Dot11Ssid(),

      Ipv4Enabled = native.IpInfo.Ipv4Enabled(),
      Ipv4Addresses = native.IpInfo.Ipv4Addresses(),
      Ipv6Enabled = native.IpInfo.Ipv6Enabled(),
      Ipv6Addresses = native.IpInfo.Ipv6Addresses(),

      L2RxAvgBps = native.L2StatsInfo.L2RxAvgBps,
      L2RxLinkSpeedBitsPs = native.L2StatsInfo.L2RxLinkSpeedBitsPs,
      L2TxAvgBps = native.L2StatsInfo.L2TxAvgBps,
      L2TxLinkSpeedBitsPs = native.L2StatsInfo.L2TxLinkSpeedBitsPs
    };
  }

  /// <summary>
  /// Maps Type to a fixed name through NetEventType. For example, Type 1 gives
  /// "net_event_l2_disconnected", and an unmapped number such as 7 falls to the default case and
  /// gives an empty string.
  /// </summary>
  public string GetEventName()
  {
    var eventName = string.Empty;
    switch ((NetEventType)Type) {
      case NetEventType.NetEventL2Connected:
        eventName = "net_event_l2_connected";
        break;
      case NetEventType.NetEventL2Disconnected:
        eventName = "net_event_l2_disconnected";
        break;
      case NetEventType.NetEventL2Reconfigured:
        eventName = "net_event_l2_reconfigured";
        break;
      case NetEventType.NetEventL2Statistics:
        eventName = "net_event_l2_statistics";
        break;
      default:
        break;
    }
    return eventName;
  }

  /// <summary>
  /// Starts with six entries that every event carries and then adds fields by kind. Connected and
  /// reconfigured events add IP state, and for wireless adapters also channel, mode, signal and
  /// SSID. Disconnected events add only signal readings, and only for wireless adapters. Statistics
  /// events add link speeds and averages, and for wireless adapters also signal and SSID.
  /// </summary>
  public Dictionary<string, string> DataDictionary()
  {
    var dataDict = new Dictionary<string, string>()
    {
      ["event_type"] = EventType,
      ["event_name"] = GetEventName(),
      [NetworkAttributeName.NicDescription] = NicDescription,
      [NetworkAttributeName.NicType] = NicType,
      [NetworkAttributeName.PhysicalAddress] = PhysicalAddress,
      [NetworkAttributeName.L2ConnectionBreadcrumb] = ConnectionBreadcrumb
    };

    // An unmapped Type matches no case, which leaves only the six base entries.
    switch ((NetEventType)Type) {
      case NetEventType.NetEventL2Connected:
      case NetEventType.NetEventL2Reconfigured: {
          // Convert.ToString on a bool gives "True" or "False".
          dataDict[NetworkAttributeName.Ipv4Enabled] = Convert.ToString(Ipv4Enabled);
          dataDict[NetworkAttributeName.Ipv4Addresses] = Ipv4Addresses;
          dataDict[NetworkAttributeName.Ipv6Enabled] = Convert.ToString(Ipv6Enabled);
          dataDict[NetworkAttributeName.Ipv6Addresses] = Ipv6Addresses;
          // This is an exact, case-sensitive comparison, so any other NicType text, including an
          // empty one, skips the Wi-Fi fields.
          if (NicType == "Wireless") {
            dataDict[NetworkAttributeName.Dot11AvailableModes] = Dot11AvailableModes;
            dataDict[NetworkAttributeName.Dot11Channel] = Convert.ToString(Dot11Channel);
            // Convert.ToString on a float formats with the current culture, so the decimal
            // separator follows the process locale.
            dataDict[NetworkAttributeName.Dot11Frequency] = Convert.ToString(Dot11Frequency);
            dataDict[NetworkAttributeName.Dot11Mode] = Dot11Mode;
            dataDict[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
            dataDict[NetworkAttributeName.Dot11SecurityStandard] = Dot11SecurityStandard;
            dataDict[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
            dataDict[NetworkAttributeName.Dot11Ssid] = Dot11Ssid;
          }

          break;
        }
      case NetEventType.NetEventL2Disconnected: {
          if (NicType == "Wireless") {
            dataDict[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
            dataDict[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
          }

          break;
        }
      // Statistics events are the only kind that output the L2 speed and average counters, each as
      // a decimal string of the ulong value.
      case NetEventType.NetEventL2Statistics: {
          dataDict[NetworkAttributeName.L2TxLinkSpeedBitsPs] = Convert.ToString(L2TxLinkSpeedBitsPs);
          dataDict[NetworkAttributeName.L2RxLinkSpeedBitsPs] = Convert.ToString(L2RxLinkSpeedBitsPs);
          dataDict[NetworkAttributeName.L2TxAvgBps] = Convert.ToString(L2TxAvgBps);
          dataDict[NetworkAttributeName.L2RxAvgBps] = Convert.ToString(L2RxAvgBps);
          if (NicType == "Wireless") {
            dataDict[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
            dataDict[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
            dataDict[NetworkAttributeName.Dot11Ssid] = Dot11Ssid;
          }

          break;
        }
    }

    return dataDict;
  }

  /// <summary>
  /// A short text form that leaves out the kind-specific fields that DataDictionary adds.
  /// </summary>
  public override string ToString()
  {
    return $"{{ \"EventType\" : \"{EventType}\", " +
           $"\"EventName\" : \"{GetEventName()}\", " +
           $"\"NicDesc\" : {NicDescription}, " +
           $"\"NicType\" : {NicType}, " +
           $"\"PhysicalAddress\" : {PhysicalAddress}, " +
           $"\"ConnectionBreadCrumb\" : {ConnectionBreadcrumb} }}";
  }
}
