/*
 * Reads the boot and shutdown times from a native macOS library behind IDeviceEventsTimeLog. A
 * failure reported by the native call is logged at debug level and passed on as false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.MacOS.Utils
{
    [ExcludeFromCodeCoverage]
    public class DeviceEventsTimeLog : IDeviceEventsTimeLog
    {
        private readonly ILogger<DeviceEventsTimeLog> _logger;

        public DeviceEventsTimeLog(ILogger<DeviceEventsTimeLog> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each native call reports success through its return value and the time through the out
        /// parameter.
        /// </summary>
        [DllImport("libMacOSNative.dylib")]
        static extern bool getBootTime(out ulong time);
        [DllImport("libMacOSNative.dylib")]
        static extern bool getShutdownTime(out ulong time);

        public bool GetBootTime(out ulong time)
        {
            // The out value comes from the native call even on failure, so callers must check the
            // returned bool before using time.
            if(!getBootTime(out time))
            {
                _logger.LogDebug("Cannot get the boot time.");
                return false;
            }
            return true;
        }

        public bool GetShutdownTime(out ulong time)
        {
            if (!getShutdownTime(out time))
            {
                _logger.LogDebug("Cannot get the shutdown time.");
                return false;
            }
            return true;
        }
    }
}
