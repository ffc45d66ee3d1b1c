/*
 * Turns a native application-crash record into a managed event object and renders it in two forms.
 * FromNative copies every value from AppCrashEventData into settable properties, while the event
 * type, name and status stay fixed. ToString gives a brace-delimited text form with its own key
 * names. DataDictionary gives a snake_case string map and adds the timestamp entries only when
 * they are nonzero.
 */
using System.Diagnostics.CodeAnalysis;
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class AppCrashEvent : IIntelligenceEvent
    {
        /// <summary>
        /// EventType, EventName and EventStatus are constants shared by every crash event, so only
        /// the settable properties differ between instances.
        /// </summary>
        public string EventType => "apps";

        public string EventName => "Application Crash";
        public string EventStatus => "complete";
        public string? Application { get; set; }

        public string? AppPath { get; set; }

        public string? AppVersion { get; set; }

        public string? AppPublisher { get; set; }

        public ulong AppTimestamp { get; set; }

        public ulong CrashTime { get; set; }
        public string? User { get; set; }
        public string? Module { get; set; }
        public string? ModulePath { get; set; }
        public string? ModuleVersion { get; set; }
        public ulong ModuleTimestamp { get; set; }
        /// <summary>
        /// Calls each getter on the native record once and stores the results unchanged, so null
        /// strings or zero timestamps pass through as they are.
        /// </summary>
        public static AppCrashEvent FromNative(AppCrashEventData native)
        {
            return new AppCrashEvent()
            {
                Application = native.GetApplication(),
                AppPath = native.GetAppPath(),
                AppVersion = native.GetAppVersion(),
                AppPublisher = native.GetAppPublisher(),
                AppTimestamp = native.GetAppTimestamp(),
                CrashTime = native.GetCrashTime(),
                User = native.GetUser(),
                Module = native.GetModule(),
                ModulePath = native.GetModulePath(),
                ModuleVersion = native.GetModuleVersion(),
                ModuleTimestamp = native.GetModuleTimestamp()
            };
        }

        /// <summary>
        /// Keys here differ from the property names: Application is written as AppName and
        /// AppPublisher as AppVendor, while the timestamps are written even when zero.
        /// </summary>
        public override string ToString()
        {
            return
                $"{{ \"EventType\" : \"{EventType}\", " +
                     $"\"EventName\" : \"{EventName}\", " +
                     $"\"AppName\" : {Application}, " +
                     $"\"AppPath\" : {AppPath}, " +
                     $"\"AppVendor\" : {AppPublisher}, " +
                     $"\"AppVersion\" : {AppVersion}, " +
                     $"\"AppTimestamp\" : {AppTimestamp}, " +
                     $"\"CrashTime\" : {CrashTime}, " +
                     $"\"User\" : {User}, " +
                     $"\"Module\" : {Module}, " +
                     $"\"ModulePath\" : {ModulePath}, " +
                     $"\"ModuleVersion\" : {ModuleVersion}, " +
                     $"\"ModuleTimestamp\" : {ModuleTimestamp} }}";
        }
        
        /// <summary>
        /// String entries are always present, even when their value is null, while the three
        /// timestamps are added below only when set.
        /// </summary>
        public Dictionary<string, string?> DataDictionary()
        {
            var retVal = new Dictionary<string, string?>
            {
                {"event_name", EventName},
                {"event_type", EventType},
                {"event_status", EventStatus},
                {"publisher",  AppPublisher},
                {"version",  AppVersion},
                {"application",  Application},
                {"app_path",  AppPath },
                {"user", User},
                {"module", Module},
                {"module_path",  ModulePath},
                {"module_version", ModuleVersion}
            };

            // A zero timestamp counts as absent, so its key is left out rather than written as
            // "0". For example, AppTimestamp 0 adds nothing, while 1700 adds app_timestamp "1700".
            if (AppTimestamp > 0)
            {
                retVal["app_timestamp"] = Convert.ToString(AppTimestamp);
            }
            if (ModuleTimestamp > 0)
            {
                retVal["module_timestamp"] = Convert.ToString(ModuleTimestamp);
            }

            // CrashTime is exported under the key trigger_time, not crash_time.
            if (CrashTime > 0)
            {
                retVal["trigger_time"] = Convert.ToString(CrashTime);
            }

            return retVal;
        }
    }
}
