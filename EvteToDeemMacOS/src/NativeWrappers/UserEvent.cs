/*
 * Turns a native user-session event record into a managed event object and maps its event type
 * onto three string labels: a display name, a category and a log name. FromNative copies the
 * native fields and stamps the current time. DataDictionary then builds a flat string metadata map
 * from those labels, with the timestamp, user name and logon result. The switches share one enum,
 * so each new event kind has to be added to all three mapping methods, or it yields empty strings.
 */
using System.Diagnostics.CodeAnalysis;
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class UserEvent : IIntelligenceEvent
    {
        public UserEvent()
        {
            // The default timestamp is the creation time, in milliseconds since the Unix epoch
            // (UTC).
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        public long Timestamp { get; set; }
        public UserEventsDefs EventType { get; set; }
        public int Uid { get; set; }
        public int Sid { get; set; }
        public string Username { get; set; }
        public bool IsFromLoginWindow { get; set; }
        public bool IsAlreadyLogon { get; set; }

        /// <summary>
        /// The timestamp is when this conversion runs, not a time taken from the native record. The
        /// native event type is cast directly to the enum, so a value with no matching case leaves
        /// all three label methods returning an empty string.
        /// </summary>
        public static UserEvent FromNative(UserEventData native)
        {
            return new UserEvent
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                EventType = (UserEventsDefs)native.EventType,
                Uid = native.Uid,
                Sid = native.Sid,
                Username = native.GetUsername(),
                IsFromLoginWindow = native.IsFromLoginWindow,
                IsAlreadyLogon = native.IsAlreadyLogon,
            };
        }

        /// <summary>
        /// Both successful and failed logons map to "Logon". DataDictionary relies on this shared
        /// name to add a result field, so the two must stay mapped to the same name.
        /// </summary>
        public string GetEventName()
        {
            var evtName = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_BOOT:
                    evtName = "Boot";
                    break;
                case UserEventsDefs.UE_SHUTDOWN:
                    evtName = "Shutdown";
                    break;
                case UserEventsDefs.UE_LOCK:
                    evtName = "Lock";
                    break;
                case UserEventsDefs.UE_UNLOCK:
                    evtName = "Unlock";
                    break;
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGON_FAILED:
                    evtName = "Logon";
                    break;
                case UserEventsDefs.UE_LOGOUT:
                    evtName = "Logout";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    evtName = "Screen Saver Off";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                    evtName = "Screen Saver On";
                    break;
                case UserEventsDefs.UE_SLEEP:
                    evtName = "Sleep";
                    break;
                case UserEventsDefs.UE_WAKE:
                    evtName = "Wake";
                    break;
                default:
                    break;
            }
            return evtName;
        }

        /// <summary>
        /// Sorts events into three categories. DataDictionary treats "devices" specially, so boot
        /// and shutdown events get different metadata keys from the other events.
        /// </summary>
        public string GetEventType()
        {
            var evtType = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_BOOT:
                case UserEventsDefs.UE_SHUTDOWN:
                    evtType = "devices";
                    break;
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGOUT:
                case UserEventsDefs.UE_LOGON_FAILED:
                case UserEventsDefs.UE_LOCK:
                case UserEventsDefs.UE_UNLOCK:
                    evtType = "user_actions";
                    break;
                case UserEventsDefs.UE_SLEEP:
                case UserEventsDefs.UE_WAKE:
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    evtType = "display";
                    break;
                default:
                    break;
            }
            return evtType;
        }

        /// <summary>
        /// Each pair of opposite events shares one log name, and a failed logon shares its name
        /// with logon and logout. Boot and shutdown each get their own name.
        /// </summary>
        public string GetLogName()
        {
            var evtType = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGOUT:
                case UserEventsDefs.UE_LOGON_FAILED:
                    evtType = "macos_logon_logout";
                    break;
                case UserEventsDefs.UE_LOCK:
                case UserEventsDefs.UE_UNLOCK:
                    evtType = "macos_lock_unlock";
                    break;
                case UserEventsDefs.UE_SLEEP:
                case UserEventsDefs.UE_WAKE:
                    evtType = "macos_sleep_wake";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    evtType = "macos_screen_on_off";
                    break;
                case UserEventsDefs.UE_BOOT:
                    evtType = "macos_boot";
                    break;
                case UserEventsDefs.UE_SHUTDOWN:
                    evtType = "macos_shutdown";
                    break;
            }
            return evtType;
        }

        public Dictionary<string, string> DataDictionary()
        {
            var metadata = new Dictionary<string, string>()
            {
                ["event_name"] = GetEventName(),
                ["event_type"] = GetEventType(),
                ["event_status"] = "complete",
            };

            // Device events store the timestamp as "end_time" with a fixed "success" result. Every
            // other category stores the user and the timestamp as "trigger_time" instead.
            if (metadata["event_type"] == "devices")
            {
                metadata["end_time"] = Convert.ToString(Timestamp);
                metadata["result"] = "success";
            }
            else
            {
                metadata["user"] = Convert.ToString(Username);
                metadata["trigger_time"] = Convert.ToString(Timestamp);
            }

            // Example: a failed logon gives event_name "Logon" and event_type "user_actions". The
            // map then holds event_name, event_type, event_status, user, trigger_time and result
            // "failed", six entries in all.
            if (metadata["event_name"] == "Logon")
            {
                metadata["result"] = EventType == UserEventsDefs.UE_LOGON_FAILED ? "failed" : "success";
            }

            return metadata;
        }

        public override string ToString()
        {
            // Doubled braces print literal braces around the JSON-like text. The event type is
            // written as its enum member name, and Uid and Timestamp are left unquoted so that
            // they read as numbers.
            return string.Format("{{ \"EventName\" : \"{0}\", \"UserName\" : \"{1}\", \"Uid\" : {2}, \"Timestamp\" : {3} }}", EventType.ToString(), Username, Uid, Timestamp);
        }
    }
}
