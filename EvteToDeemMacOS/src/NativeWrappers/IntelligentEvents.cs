/*
 * Turns native event structs into managed event objects with fixed type, name and status strings.
 * Each event is rendered two ways: a brace-wrapped text summary from ToString and a string-keyed
 * dictionary for the central log. System crash and system update events are built from their
 * native structs through FromNative. Unexpected shutdown events are built from a time and reason
 * supplied by the caller.
 */
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers;

public class SystemCrashEvent : IIntelligenceEvent
{
    // Properties
    public string EventType    => "devices";
    public string EventName    => "System Crash";
    public string EventStatus  => "complete";
    public UInt64 TriggerTime  { get; set; }
    public string StackTrace   { get; set; }
    public string Version      { get; set; }
    public string Process      { get; set; }
    public string CrashPath    { get; set; }

    // From NativeWrapper
    public static SystemCrashEvent FromNative(SystemCrashEventData native)
    {
        // Each native getter reads its pointer now, so the strings are copied into managed memory
        // and the event stays usable after the native memory is gone. A null pointer leaves the
        // property null.
        return new SystemCrashEvent
        {
            CrashPath     = native.GetCrashPath(),
            Process       = native.GetProcess(),
            StackTrace    = native.GetStackTrace(),
            Version       = native.GetVersion(),
            TriggerTime   = native.GetCrashTimestamp()
        };
    }

    // String interface
    public override string ToString()
    {
        // Process, CrashPath and Version are written without surrounding quotes, and StackTrace,
        // TriggerTime and EventStatus are left out of this summary.
        return $"{{ \"EventType\" : \"{EventType}\", " +
                  $"\"EventName\" : \"{EventName}\", " +
                  $"\"Process\" : {Process}, " +
                  $"\"CrashPath\" : {CrashPath}, " +
                  $"\"Version\" : {Version} }}";
    }

    // For centralized log
    public Dictionary<string, string> DataDictionary()
    {
        // Values are taken as they are, so a property left null by the native side is stored as a
        // null value. TriggerTime is written in decimal, so 12345 becomes "12345".
        return new()
        {
            { "event_name", EventName },
            { "event_type", EventType },
            { "event_status", EventStatus },
            { "trigger_time", Convert.ToString(TriggerTime) },
            { "version", Version },
            { "crash_path", CrashPath },
            { "process", Process },
            { "stack_trace", StackTrace },
        };
    }
}

public class SystemUpdateEvent : IIntelligenceEvent
{
    // Properties
    public string? EventName { get; set; }
    public string EventType => "os_updates";
    public string EventStatus => "complete";
    public UInt64 TriggerTime { get; set; }
    public string? Title { get; set; }
    public string? RevisionNumber { get; set; }

    // From NativeWrapper
    public static SystemUpdateEvent FromNative(SystemUpdateEventData native)
    {
        // EventName is derived from the numeric update type. RevisionNumber is never null or
        // empty, since GetRevisionNumber substitutes "Unknown".
        return new SystemUpdateEvent
        {
            EventName      = native.GetName(),
            TriggerTime    = native.GetTimestamp(),
            Title          = native.GetTitle(),
            RevisionNumber = native.GetRevisionNumber()
        };
    }

    // String interface
    public override string ToString()
    {
        // The revision is labelled "RevisionName" here but stored under revision_number in
        // DataDictionary.
        return $"{{ \"EventType\" : \"{EventType}\", " +
                  $"\"EventName\" : \"{EventName}\", " +
                  $"\"Title\" : {Title}, " +
                  $"\"RevisionName\" : {RevisionNumber}, " +
                  $"\"TriggerTime\" : {TriggerTime} }}";
    }

    // For centralized log
    public Dictionary<string, string> DataDictionary()
    {
        return new()
        {
            { "event_name", EventName },
            { "event_type", EventType },
            { "event_status", EventStatus },
            { "trigger_time", Convert.ToString(TriggerTime) },
            { "title", Title },
            { "revision_number", RevisionNumber },
        };
    }
}

public class UnexpectedShutdownEvent : IIntelligenceEvent
{
    public string EventType => "devices";
    public string EventName => "Unexpected Shutdown";
    public string EventStatus => "complete";
    /// <summary>
    /// This is signed 64-bit, unlike the unsigned trigger times of the other events, and is passed
    /// through unchanged from the caller.
    /// </summary>
    public Int64 TriggerTime { get; set; }
    public string? Reason { get; set; }

    public static UnexpectedShutdownEvent CreateEvent (Int64 triggerTime, string? reason)
    {
        return new UnexpectedShutdownEvent
        {
            TriggerTime    = triggerTime,
            Reason         = reason,
        };
    }

    public override string ToString()
    {
        return $"{{ \"EventType\" : \"{EventType}\", " +
                  $"\"EventName\" : \"{EventName}\", " +
                  $"\"Reason\" : \"{Reason}\" }}";
    }

    // For centralized log
    public Dictionary<string, string> DataDictionary()
    {
        // The null-forgiving operator only silences the nullable warning; a null Reason is still
        // stored as a null value.
        return new()
        {
            { "event_name", EventName },
            { "event_type", EventType },
            { "event_status", EventStatus },
            { "trigger_time", Convert.ToString(TriggerTime) },
            { "reason", Reason! },
        };
    }
}
