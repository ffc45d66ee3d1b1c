/*
 * Serializes a batch of device events, each given as a string dictionary, into one protobuf Events
 * message. Format builds one Event per dictionary through ProcessEvent. ProcessEvent sets the
 * event time, lets the injected decorator edit the dictionary, and then passes each non-empty
 * entry to ProcessEventAttributes. That method routes the lowercased key to the event type, to an
 * entity operation, or to a typed attribute whose parser FieldWithNameValue picks from the name.
 * When Information logging is enabled, the built events are logged as indented JSON before the
 * bytes are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using aw.dpa.protocol.v2;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Event = aw.dpa.protocol.v2.Event;
using Events = aw.dpa.protocol.v2.Events;

namespace EvteTo.Deem.Common.Targets.Intelligence
{
    /// <summary>
    /// Holds only the injected decorator and logger, so each Format call builds and serializes its
    /// own Events message.
    /// </summary>
    public class IntelligenceFormatter : ITargetFormatter
    {
        /// <summary>
        /// These keys are matched exactly after ProcessEventAttributes lowercases them, so
        /// "Event_Type" in the input also sets the event type.
        /// </summary>
        private const string EventType = "event_type";
        private const string EventOperation = "entity_operation";
        /// <summary>
        /// Matched with Contains, and only after the "_millis" and "_time" suffix checks, so
        /// "boot_timestamp" reaches it while "cpu_time" does not.
        /// </summary>
        private const string TimeStamp = "_timestamp";
        private const string OsMajor = "os_major";
        private const string OsMinor = "os_minor";
        private const string ReturnCode = "return_code";

        /// <summary>
        /// "guid" must be the whole key; the remaining tags are substring or suffix tests in the
        /// default branch of FieldWithNameValue.
        /// </summary>
        private const string GuidTag = "guid";
        private const string TimeTag = "_time";
        private const string Millis = "_millis";
        /// <summary>
        /// Tested with Contains before every other default rule, so any key containing "_value"
        /// becomes a double whatever its suffix.
        /// </summary>
        private const string Value = "_value";
        private const string Bytes = "_bytes";
        private const string Percentage = "_percentage";

        /// <summary>
        /// On Windows, _millis and _time values arrive in nanoseconds.
        /// </summary>
        private const int NanosecondsPerMillisecond = 1_000_000;
        /// <summary>
        /// Used in AddTimeTagValue to split a Windows nanosecond count into whole seconds and a
        /// nanosecond remainder. NanosecondsPerMillisecond also scales a millisecond remainder up
        /// to nanos.
        /// </summary>
        private const int NanosecondsPerSecond = 1_000_000_000;

        private readonly ILogger<IntelligenceFormatter> logger;
        private readonly IEventDecorator eventDecorator;

        public IntelligenceFormatter(IEventDecorator eventDecorator, ILogger<IntelligenceFormatter> logger)
        {
            this.eventDecorator = eventDecorator;
            this.logger = logger;
        }

        /// <summary>
        /// The input dictionaries are changed in place: the decorator edits them and
        /// "deem_event_time" is removed.
        /// </summary>
        public byte[] Format(IEnumerable<Dictionary<string, string>> data)
        {
            // An empty batch returns an empty array without building or logging any events.
            if (!data.Any())
            {
                return Array.Empty<byte>();
            }
            
            var events = new Events();
            foreach (var deviceEvent in data)
            {
                // Each dictionary yields exactly one Event, appended in input order.
                ProcessEvent(events, deviceEvent);
            }
            
            // Logging runs on the fully built message, before serialization.
            PrintEventsInfo(events);

            return events.ToByteArray();
        }

        /// <summary>
        /// Packs the 16 bytes from Guid.ToByteArray into two 64-bit halves. Bytes 0–3 form the high
        /// word of Hi and bytes 4–7 its low word; bytes 8–11 and 12–15 do the same for Lo.
        /// BitConverter reads each 4-byte group in the machine's byte order.
        /// </summary>
        private static UUIDWrapper ToProtobufGuid(Guid guid)
        {
            var bytes = guid.ToByteArray();

            return new UUIDWrapper
            {
                Lo = ((ulong) BitConverter.ToUInt32(bytes, 8) << 32) | BitConverter.ToUInt32(bytes, 12),
                Hi = ((ulong) BitConverter.ToUInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4)
            };
        }

        private void ProcessEvent(Events collection, Dictionary<string, string> deviceEvent)
        {
            var dataPoint = new Event();
            // The event is added before it is filled in; later assignments still show up because
            // the collection holds the same message object.
            collection.Event.Add(dataPoint);
            
            // "deem_event_time" is Unix epoch milliseconds, so "1500" becomes 1.5 seconds after
            // the epoch. A non-numeric value makes long.Parse throw, and the exception leaves
            // Format.
            if (deviceEvent.ContainsKey("deem_event_time"))
            {
                var deemEventTimeValue = deviceEvent["deem_event_time"];
                dataPoint.Timestamp =
                    DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(deemEventTimeValue)).ToTimestamp();
                // Removing the key keeps it from also becoming an attribute in
                // ProcessEventAttributes.
                deviceEvent.Remove("deem_event_time");
            }
            else
            {
                // Without an event time, the moment of formatting is used.
                dataPoint.Timestamp = DateTime.UtcNow.ToTimestamp();
            }

            // Type is assigned inside this call, so the check below must come after it.
            ProcessEventAttributes(deviceEvent, dataPoint);

            // Only these three types skip the extension. Every other event, including one with no
            // event_type (Type stays the protobuf default empty string), gets a fresh random
            // EventId. Formatting the same input twice therefore gives different ids.
            if ((dataPoint.Type != "asset_info") && 
                (dataPoint.Type != "device_network_adapter") && 
                (dataPoint.Type != "device_hardware") )
            {
                var ext = new EventExtension
                {
                    EventId = ToProtobufGuid(Guid.NewGuid())
                };

                dataPoint.EventExt = ext;
                logger.LogDebug("EventID = {Hi} {Lo}", ext.EventId.Hi, ext.EventId.Lo);
            }
        }

        private void ProcessEventAttributes(Dictionary<string, string> items, Event dataPoint)
        {
            // Decoration runs before the loop, so keys the decorator adds or changes are mapped
            // like the originals.
            eventDecorator.Decorate(items);

            foreach (var item in items)
            {
                // Entries with null or empty values are skipped entirely and produce no attribute.
                if (!string.IsNullOrEmpty(item.Value))
                {
                    // Lowercasing uses the current culture. Two keys that differ only in case map
                    // to the same name, and MapField.Add throws on a key already present.
                    string name = item.Key.ToLower(CultureInfo.CurrentCulture);
                    switch (name)
                    {
                        case EventOperation:
                            // Both this case and AddEventType can set EntityExt; whichever entry
                            // is processed later overwrites the other.
                            AddEventOperation(item.Value, dataPoint);
                            break;

                        case EventType:
                            AddEventType(name, dataPoint, item);
                            break;

                        default:
                            var field = FieldWithNameValue(name, item.Value);
                            dataPoint.Attribute.Add(name, field);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// asset_info and device_network_adapter events are marked Put. device_hardware sets only
        /// Type, and other types get EntityExt only from an entity_operation entry.
        /// </summary>
        private void AddEventType(string name, Event dataPoint, KeyValuePair<string, string> field)
        {
            dataPoint.Type = field.Value;
            logger.LogDebug("{Name} = (string) {Value}", name, field.Value);
            
            if (field.Value == "asset_info" ||
                field.Value == "device_network_adapter")
            {
                dataPoint.EntityExt = new EntityExtension
                {
                    Operation = OperationType.Put
                };
            }
        }

        private void AddEventOperation(string operationStr, Event dataPoint)
        {
            logger.LogDebug("Add operation {operation}", operationStr);

            // Only the exact, case-sensitive string "delete" gives Delete; "Delete", "update" or
            // anything else becomes Post.
            var operation = OperationType.Post;
            if (operationStr == "delete")
            {
                operation = OperationType.Delete;
            }

            dataPoint.EntityExt = new EntityExtension
            {
                Operation = operation
            };
        }

        /// <summary>
        /// Explicitly named attributes are matched first. Names not listed fall to the default
        /// branch, where pattern tests decide the type in a fixed order.
        /// </summary>
        private ValueField FieldWithNameValue(string name, string value)
        {
            var field = new ValueField();
            switch (name)
            {
                case GuidTag:
                    AddGuidValue(name, value, field);
                    break;
                // These values are parsed as int32; a value outside the int range fails to parse
                // and is stored as 0 by AddIntValue.
                case OsMajor or OsMinor or ReturnCode or
                    AttributeNames.NetworkInterfacePacketsInboundErrors or
                    AttributeNames.NetworkInterfacePacketsOutboundErrors or
                    AttributeNames.ProcessCount or
                    AttributeNames.ProblemCode or
                    NetworkAttributeName.Dot11Rssi or
                    NetworkAttributeName.Dot11SignalNoise or
                    NetworkAttributeName.Dot11SignalQuality or
                    NetworkAttributeName.Dot11Channel:
                    AddIntValue(name, value, field);
                    break;
                case AttributeNames.ProcessorTotalUserTotalTime or
                    AttributeNames.ProcessorTotalIdleTotalTime or
                    AttributeNames.ProcessorTotalPrivilegedTotalTime or
                    AttributeNames.ProcessorTotalProcessorTotalTime or
                    AttributeNames.DiskTotalReadFrequency or
                    AttributeNames.DiskTotalWriteFrequency or
                    AttributeNames.DiskTotalFreeSpaceMBs or
                    AttributeNames.MemoryCommitedBytesInUse or
                    AttributeNames.MemoryPagingFileUsage or
                    AttributeNames.MemoryUsagePercent or
                    AttributeNames.ThermalZoneInformationZoneTemperature or
                    AttributeNames.BatteryStatusChargeRate or
                    AttributeNames.BatteryStatusDischargeRate or
                    AttributeNames.BatteryStatusRemainingCapacity or
                    AttributeNames.DiskIOBytesSec or
                    AttributeNames.NetworkInterfaceBytesSec or
                    NetworkAttributeName.Ipv4GwAvgResp or
                    NetworkAttributeName.Ipv4GwPacketLossRate or
                    NetworkAttributeName.Ipv6GwAvgResp or
                    NetworkAttributeName.Ipv6GwPacketLossRate or
                    NetworkAttributeName.Ipv4WanDnsAvgResp or
                    NetworkAttributeName.Ipv4WanDnsPacketLossRate or
                    NetworkAttributeName.Ipv6WanDnsAvgResp or
                    NetworkAttributeName.Ipv6WanDnsPacketLossRate:
                case not null when name.StartsWith(AttributeNames.GpuUsagePrefix):
                    AddDoubleValue(name, value, field);
                    break;
                // bool.TryParse accepts "true" and "false" in any letter case; "1" or "yes" fails
                // and is stored as false.
                case NetworkAttributeName.Ipv4Enabled or
                    NetworkAttributeName.Ipv4DhcpEnabled or
                    NetworkAttributeName.Ipv6Enabled or
                    NetworkAttributeName.Ipv6DhcpEnabled or
                    NetworkAttributeName.DriverProblem or
                    AttributeNames.IsPresent or
                    AttributeNames.HasProblem:
                    AddBooleanValue(name, value, field);
                    break;
                case NetworkAttributeName.Dot11Frequency:
                    AddFloatValue(name, value, field);
                    break;
                // These rates are stored as int64 through the same parser used for byte counts.
                case NetworkAttributeName.L2RxAvgBps or
                    NetworkAttributeName.L2TxAvgBps or
                    NetworkAttributeName.L2RxLinkSpeedBitsPs or
                    NetworkAttributeName.L2TxLinkSpeedBitsPs:
                    AddBytesValue(name, value, field);
                    break;        
                // Each of these values is a comma-separated list stored as a string list.
                case NetworkAttributeName.Ipv4Addresses or
                    NetworkAttributeName.Ipv4DnsServers or
                    NetworkAttributeName.Ipv4Gateways or
                    NetworkAttributeName.Ipv6Addresses or
                    NetworkAttributeName.Ipv6DnsServers or
                    NetworkAttributeName.Ipv6Gateways or
                    NetworkAttributeName.Dot11AvailableModes or
                    NetworkAttributeName.Dot11BssAvailableModes or
                    NetworkAttributeName.Dot11BssWpsModes:
                    AddStringListValue(name, value, field);
                    break;
                default:
                {
                    // The tests run in this order: "_value" anywhere, GPU name prefix, "_millis"
                    // suffix, "_time" suffix, "_timestamp" anywhere, "_bytes" anywhere,
                    // "_percentage" anywhere, and otherwise a plain string. For example,
                    // "disk_bytes_percentage" becomes a long because the "_bytes" test comes
                    // first.
                    if (name.Contains(Value))
                    {
                        AddDoubleValue(name, value, field);
                    }
                    else
                    {
                        if (name.StartsWith(AttributeNames.GpuNamePrefix))
                        {
                            // GPU names are checked before the suffix rules, so such a key stays a
                            // string even if it ends in "_time" or "_millis".
                            field.FieldString = value;
                        }
                        else if (name.EndsWith(Millis))
                        {
                            AddMillisValue(name, value, field);
                        }
                        else if (name.EndsWith(TimeTag))
                        {
                            AddTimeTagValue(name, value, field);
                        }
                        else if (name.Contains(TimeStamp))
                        {
                            AddTimeStampValue(name, value, field);
                        }
                        else if (name.Contains(Bytes))
                        {
                            AddBytesValue(name, value, field);
                        }
                        else if (name.Contains(Percentage))
                        {
                            AddDoubleValue(name, value, field);
                        }
                        else
                        {
                            field.FieldString = value;
                            logger.LogDebug("{Name} = (string) {Value}", name, field.FieldString);
                        }
                    }

                    break;
                }
            }

            return field;
        }

        private void AddStringListValue(string name, string value, ValueField dataField)
        {
            // Empty entries from ",," are dropped but spaces are not trimmed, so "a, b" yields "a"
            // and " b".
            var split = value.Split(',', StringSplitOptions.RemoveEmptyEntries);

            dataField.FieldStringList = new StringListWrapper();
            dataField.FieldStringList.Value.AddRange(split);

            logger.LogDebug("{Name} = (StringList) {Value}", name, dataField.FieldStringList.ToString());
        }

        private void AddMillisValue(string name, string value, ValueField dataField)
        {
            // On failure no value field is set, but the caller still adds the empty field under
            // this name.
            if (!long.TryParse(value, out var millis))
            {
                logger.LogError("Invalid numeric _millis value. Ignored and not added to protobuf {Name} = {Value}",
                    name, value);
                return;
            }

            // On Windows the value is nanoseconds and integer division truncates it, so 2_500_000
            // becomes 2 ms. On other platforms the number is kept unchanged.
            var convertedValue = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? millis / NanosecondsPerMillisecond
                : millis;

            dataField.FieldLong = convertedValue;
            logger.LogDebug("{Name} = (int64) {Value}", name, dataField.FieldLong);
        }

        private void AddTimeTagValue(string name, string value, ValueField dataField)
        {
            // This is only the starting value; both branches below replace it completely.
            var time = DateTime.UtcNow;

            if (long.TryParse(value, out var timer))
            {
                // Windows numbers are nanoseconds, so 1_500_000_000 gives Seconds 1 and Nanos
                // 500_000_000. Elsewhere they are milliseconds, so 1500 gives the same result.
                var convertedTimer = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? timer / NanosecondsPerSecond
                    : timer / 1000L;
                dataField.FieldDateTime = time.ToTimestamp();
                var timestamp = dataField.FieldDateTime;
                timestamp.Seconds = convertedTimer;
                timestamp.Nanos = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? (int) (timer % NanosecondsPerSecond)
                    : (int) ((timer % 1000L) * NanosecondsPerMillisecond);

                logger.LogDebug("{Name} = (Timestamp) seconds (INT64) = {Seconds} nanos (INT32) = {Nanos}",
                    name,
                    timestamp.Seconds,
                    timestamp.Nanos);
                return;
            }

            // Text dates are parsed with the current culture. ToUniversalTime treats an
            // unspecified kind as local time.
            if (DateTime.TryParse(value, out time))
            {
                dataField.FieldDateTime = time.ToUniversalTime().ToTimestamp();
                var timestamp = dataField.FieldDateTime;
                logger.LogDebug("{Name} = (Timestamp) seconds (INT64) = {Seconds} nanos (INT32) = {Nanos}",
                    name,
                    timestamp.Seconds,
                    timestamp.Nanos);
                return;
            }

            // Reaching here leaves the field unset; the caller still adds it to the attributes.
            logger.LogError("Invalid numeric value. added to protobuf with default values {Name} = {Value}",
                name,
                value);
        }

        /// <summary>
        /// Unlike the "_time" handler, numbers here are always milliseconds on every platform. As
        /// there, an unparsable value is only logged.
        /// </summary>
        private void AddTimeStampValue(string name, string value, ValueField dataField)
        {
            var time = DateTime.UtcNow;

            // The number is split into seconds and a millisecond remainder scaled to nanos, so
            // 1234 gives Seconds 1 and Nanos 234_000_000.
            if (long.TryParse(value, out var timer))
            {
                dataField.FieldDateTime = time.ToTimestamp();
                var timestamp = dataField.FieldDateTime;
                timestamp.Seconds = timer / 1000L;
                timestamp.Nanos = (int) ((timer % 1000L) * NanosecondsPerMillisecond);

                logger.LogDebug("{Name} = (Timestamp) seconds (INT64) = {Seconds}  nanos (INT32) = {Nanos}",
                    name, timestamp.Seconds, timestamp.Nanos);
                return;
            }

            if (DateTime.TryParse(value, out time))
            {
                dataField.FieldDateTime = time.ToUniversalTime().ToTimestamp();
                var timestamp = dataField.FieldDateTime;
                logger.LogDebug("{Name} = (Timestamp) seconds (INT64) = {Seconds}  nanos (INT32) = {Nanos}",
                    name, timestamp.Seconds, timestamp.Nanos);
                return;
            }

            logger.LogError("Invalid hexa numeric value. Ignored and not added to protobuf {Name} = {Value}",
                name, value);
        }

        private void AddGuidValue(string name, string value, ValueField dataField)
        {
            // A value that is not a parsable GUID leaves the field unset, while the attribute is
            // still added.
            if (Guid.TryParse(value, out var field))
            {
                dataField.FieldUUID = ToProtobufGuid(field);
                logger.LogDebug("{Name} = (UUID) {Val}", name, field);
            }
            else
            {
                logger.LogError("Invalid guid value. Ignored and not added to protobuf {Name} = {Value}", name,
                    value);
            }
        }

        private void AddIntValue(string name, string value, ValueField dataField)
        {
            // The zero is set before parsing, so a failed parse still leaves an integer field set
            // to 0.
            dataField.FieldInteger = 0;
            if (int.TryParse(value, out var field))
            {
                dataField.FieldInteger = field;
                logger.LogDebug("{Name} = (int32) {Value}", name, dataField.FieldInteger);
            }
            else
            {
                logger.LogError(
                    "Invalid numeric os_major or os_minor or return_code value. added to protobuf with 0 value {Name} = {Value}",
                    name, value);
            }
        }

        private void AddBytesValue(string name, string value, ValueField dataField)
        {
            // As with integers, a value that is not a valid int64 is stored as 0.
            dataField.FieldLong = 0L;
            if (long.TryParse(value, out var field))
            {
                dataField.FieldLong = field;
                logger.LogDebug("{Name} = (long) {Value}", name, dataField.FieldLong);
            }
            else
            {
                logger.LogError("Invalid long value. added to protobuf with 0 value {Name} = {Value}", name,
                    value);
            }
        }

        private void AddDoubleValue(string name, string value, ValueField dataField)
        {
            dataField.FieldDouble = 0.0;
            // Parsing uses the current culture, so whether "1,5" or "1.5" is accepted depends on
            // the host's settings.
            if (double.TryParse(value, out var field))
            {
                dataField.FieldDouble = field;
                logger.LogDebug("{Name} = (double) {Value}", name, dataField.FieldDouble);
            }
            else
            {
                logger.LogError("Invalid double value. added to protobuf with 0 value {Name} = {Value}", name,
                    value);
            }
        }

        private void AddFloatValue(string name, string value, ValueField dataField)
        {
            // Also parsed with the current culture; a failed parse leaves 0.
            dataField.FieldFloat = 0;
            if (float.TryParse(value, out var field))
            {
                dataField.FieldFloat = field;
                logger.LogDebug("{Name} = (float) {Value}", name, dataField.FieldFloat);
            }
            else
            {
                logger.LogError("Invalid float value. added to protobuf with 0 value {Name} = {Value}", name,
                    value);
            }
        }

        private void AddBooleanValue(string name, string value, ValueField dataField)
        {
            // Starting from false means an unparsable flag is sent as false rather than left
            // unset.
            dataField.FieldBoolean = false;
            if (bool.TryParse(value, out var field))
            {
                dataField.FieldBoolean = field;
                logger.LogDebug("{Name} = (boolean) {Value}", name, dataField.FieldBoolean);
            }
            else
            {
                logger.LogError("Invalid boolean value. added to protobuf with false value {Name} = {Value}",
                    name, value);
            }
        }

        private void PrintEventsInfo(Events events)
        {
            // The message is built only when Information logging is enabled, so the cost of
            // producing the JSON is avoided otherwise.
            if (logger.IsEnabled(LogLevel.Information))
            {
                var builder = new StringBuilder(
                    "Dequeued #" + events.Event.Count + " events from persistent queue: " + Environment.NewLine);
                var count = 1;
                foreach (var evt in events.Event.ToList())
                {
                    // Each event's protobuf JSON text from ToString is reparsed with JToken so it
                    // prints indented; the sequence numbers start at 1.
                    builder.AppendFormat("Extended logging message sequence #{0}{1}{2}{1}",
                        count,
                        Environment.NewLine,
                        JToken.Parse(evt.ToString()).ToString(Formatting.Indented));
                    count++;
                }

                logger.LogInformation("{AllMessages}", builder.ToString());
            }
        }
    }
}
