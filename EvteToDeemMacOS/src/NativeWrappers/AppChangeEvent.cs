/*
 * Represents one application install, uninstall or update as an intelligence event. FromNative
 * copies the native record's method code and app strings and stamps the current time.
 * DataDictionary flattens the event into string pairs, translating the numeric method through
 * GetMethodString and the timestamp into decimal text.
 */
using System.Diagnostics.CodeAnalysis;
using EvteTo.Deem.Common.Targets;

namespace EvteTo.Deem.MacOS.NativeWrappers
{
    /// <summary>
    /// Application install, uninstall or update event built from native data.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AppChangeEvent : IIntelligenceEvent
    {
        public AppChangeEvent()
        {
            // The default stamp is the creation time in Unix milliseconds; FromNative assigns it
            // again, so both paths give the moment of construction.
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public long Timestamp { get; set; }
        public string EventType => "apps";

        public string EventName => "Application Change";
        public string EventStatus => "complete";

        public string? AppPath { get; set; }

        public string? AppProductName { get; set; }

        public string? CopyRight { get; set; }

        /// <summary>
        /// Raw code copied from the native record; GetMethodString turns it into text.
        /// </summary>
        public int Method { get; set; }

        public string? Version { get; set; }

        public static AppChangeEvent FromNative(AppChangeEventData native)
        {
            return new AppChangeEvent()
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Method = native.Method,
                AppProductName = native.GetName(),
                AppPath = native.GetPath(),
                CopyRight = native.GetCopyRight(),
                Version = native.GetShortVersion()
            };
        }

        public string GetMethodString()
        {
            var retVal = string.Empty;
            // Method codes 0, 1 and 2 map to names; any other value yields an empty string.
            switch (Method)
            {
                case 0:
                    retVal = "Installation";
                    break;
                case 1:
                    retVal = "Uninstall";
                    break;
                case 2:
                    retVal = "UpdateInstall";
                    break;
            }
            return retVal;
        }
        public override string ToString()
        {
            // Only the two event fields are quoted; app values are inserted raw, so this text is
            // for logging and is not valid JSON in general.
            return
                $"{{ \"EventType\" : \"{EventType}\", " +
                     $"\"EventName\" : \"{EventName}\", " +
                     $"\"AppName\" : {AppProductName}, " +
                     $"\"AppPath\" : {AppPath}, " +
                     $"\"AppVendor\" : {CopyRight}, " +
                     $"\"Version\" : {Version} }}";
        }

        /// <summary>
        /// App fields pass through as stored and may be null. The method value is empty for codes
        /// outside 0 to 2, and trigger_time is the timestamp as decimal text; for example,
        /// 1700000000123 becomes "1700000000123".
        /// </summary>
        public Dictionary<string, string?> DataDictionary()
        {
            return new Dictionary<string, string?>
            {
                {"event_name", EventName},
                {"event_type", EventType},
                {"event_status", EventStatus},
                {"method",  GetMethodString()},
                {"publisher",  CopyRight},
                {"trigger_time",  Convert.ToString(Timestamp) },
                {"application",  AppProductName},
                {"version",  Version},
                {"app_path",  AppPath }
            };
        }
   }
}
