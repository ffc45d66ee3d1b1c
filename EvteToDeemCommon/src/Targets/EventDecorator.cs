/*
 * Enriches an event's string dictionary in place with device and OS details fetched once at
 * construction, then applies rules that depend on the event. Decorate overwrites the device and OS
 * fields for every event. For some event types it adds hardware details and the enrolled user's
 * email. It drops or normalizes fields based on event_name and truncates crash stack traces. For
 * apps events it derives a display name from the app path and strips a .app suffix from the
 * application name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.Common.Targets
{
    public class EventDecorator : IEventDecorator
    {
        private readonly EventDecorationAttributes _decorationAttributes;
        private readonly IHubClient _hubClient;

        /// <summary>
        /// Stack traces of System Crash events longer than this many characters are cut to their
        /// first 1000.
        /// </summary>
        private readonly int _maxStackTraceLen = 1000;

        public EventDecorator(IEventDecorationAttributesGetter eventDecorationAttributesGetter, IHubClient hubClient)
        {
            // The decoration attributes are read once here and reused for every event this
            // instance decorates.
            eventDecorationAttributesGetter.GetDecoration(out _decorationAttributes);
            _hubClient = hubClient;
        }

        public void Decorate(Dictionary<string, string> attributes)
        {
            // Set/update values
            attributes["platform"] = _decorationAttributes.Platform;
            attributes["device_make"] = _decorationAttributes.DeviceMake;
            attributes["device_model"] = _decorationAttributes.DeviceModel;
            attributes["device_name"] = _decorationAttributes.DeviceName;
            attributes["device_serial_number"] = _decorationAttributes.DeviceSerialNo;
            attributes["os_name_version"] = _decorationAttributes.OSNameVersion;
            attributes["os_version"] = _decorationAttributes.OSVersion;
            attributes["os_major"] = _decorationAttributes.OSMajorVersion;
            attributes["os_minor"] = _decorationAttributes.OSMinorVersion;

            // Set additional device details for certain events
            this.DecorateDeviceDetails(attributes);

            // Remove this attribute for all except these types of events
            if (!attributes.TryGetValue("event_name", out string eventName) ||
                (eventName != "Application Foreground" &&
                 eventName != "Application Hang" &&
                 eventName != "Application Unresponsive"))
            {
                // duration_millis is kept only for Application Foreground, Hang and Unresponsive
                // events; an event without an event_name loses it too.
                if (attributes.ContainsKey("duration_millis"))
                {
                    attributes.Remove("duration_millis");
                }
            }

            if (attributes.TryGetValue("publisher", out string publisher))
            {
                // A publisher that is present but empty becomes Not Available; a missing publisher
                // is not added.
                if (String.IsNullOrEmpty(publisher))
                {
                    attributes["publisher"] = "Not Available";
                }
            }

            if (attributes.TryGetValue("event_name", out string evName))
            {
                if (evName == "System Crash")
                {
                    if (attributes.TryGetValue("stack_trace", out string stackTrace))
                    {
                        if (stackTrace.Length > _maxStackTraceLen)
                        {
                            attributes["stack_trace"] = stackTrace.Substring(0, _maxStackTraceLen);
                        }
                    }
                }
            }

            this.DecorateUserAttribute(attributes);
            this.DecorateAppAttribute(attributes);
        }

        private void DecorateUserAttribute(Dictionary<string, string> attributes)
        {
            if (!attributes.ContainsKey("user"))
            {
                return;
            }

            if (attributes.TryGetValue("event_name", out var eventName))
            {
                // Sleep and Wake events lose their user field; other events keep it.
                if (eventName == "Sleep" || eventName == "Wake")
                {
                    attributes.Remove("user");
                }
            }
        }

        private void DecorateAppAttribute(Dictionary<string, string> attributes)
        {
            // Only an event_type of exactly apps, compared case-sensitively, gets app name
            // handling.
            if (!attributes.TryGetValue("event_type", out string eventType) ||
                !eventType.Equals("apps"))
            {
                return;
            }

            if (attributes.TryGetValue("app_path", out string appPath) &&
                !string.IsNullOrEmpty(appPath))
            {
                // The first path component ending in .app names the app, so
                // /Applications/Foo.app/Contents/MacOS/Foo gives Foo.app; a path without one, like
                // /usr/bin/tool, falls back to its file name, tool.
                string appBundlePath = appPath.Split("/", StringSplitOptions.RemoveEmptyEntries)
                                              .FirstOrDefault(pathComponent => pathComponent.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                                              ?? string.Empty;
                if (string.IsNullOrEmpty(appBundlePath))
                {
                    appBundlePath = Path.GetFileName(appPath);
                }

                attributes["name"] = appBundlePath;
            }

            // An application value of Foo.app becomes Foo; the length check leaves a value that is
            // just .app unchanged.
            if (attributes.TryGetValue("application", out string application) &&
                !string.IsNullOrEmpty(application) &&
                application.Length > ".app".Length &&
                application.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                attributes["application"] = Path.GetFileNameWithoutExtension(application);
            }
        }

        private void DecorateDeviceDetails(Dictionary<string, string> attributes)
        {
            if (!attributes.TryGetValue("event_type", out var eventType))
            {
                return;
            }

            if ("asset_info" == eventType)
            {
                // asset_info events get only the enrolled email, read from the hub settings at
                // decoration time; the four listed types also get processor, system type and
                // memory size.
                attributes["enrolled_user_email"] = _hubClient.CurrentHubSettings.Email;
            }
            else if ("apps" == eventType ||
                     "devices" == eventType ||
                     "device_performance" == eventType ||
                     "os_updates" == eventType)
            {
                attributes["processor"] = _decorationAttributes.Processor;
                attributes["system_type"] = _decorationAttributes.SystemType;
                attributes["physical_memory_bytes"] = Convert.ToString(_decorationAttributes.MemoryBytes);
                attributes["enrolled_user_email"] = _hubClient.CurrentHubSettings.Email;
            }
        }
    }
}
