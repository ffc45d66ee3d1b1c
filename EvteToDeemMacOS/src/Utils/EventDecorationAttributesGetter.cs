/*
 * Collects the device and OS descriptors that decorate outgoing events on macOS. Device fields
 * come from a native library call that fills a fixed-layout struct. OS name and version are parsed
 * from the SystemVersion plist, which plutil converts to JSON. GetDecoration merges both into one
 * EventDecorationAttributes and substitutes hard-coded defaults for whichever group could not be
 * read.
 */
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.MacOS.Utils
{
    /// <summary>
    /// Builds device and OS attributes attached to events, falling back to placeholder values when
    /// native or CLI lookups fail.
    /// </summary>
    public class EventDecorationAttributesGetter : IEventDecorationAttributesGetter
    {
        private readonly ILogger<EventDecorationAttributesGetter> _logger;

        /// <summary>
        /// Fields are marshalled in declaration order, so order and sizes must match the native
        /// struct: six 256-character inline strings followed by an unsigned 64-bit byte count.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private readonly struct DeviceInfo
        {
            /// <summary>
            /// The marshaller copies the inline buffer up to its first null character into a
            /// managed string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _vendor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _serial;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _computerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _processor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _systemType;
            [MarshalAs(UnmanagedType.U8)]
            private readonly ulong _memoryBytes;

            public string GetVendor()
            {
                // Builds a fresh string from the marshalled text through the ReadOnlySpan<char>
                // constructor.
                return new string(_vendor);
            }
            public string GetModel()
            {
                return new string(_model);
            }
            public string GetSerial()
            {
                return new string(_serial);
            }
            public string GetComputerName()
            {
                return new string(_computerName);
            }

            public string GetProcessor()
            {
                return new string(_processor);
            }

            public string GetSystemType()
            {
                return new string(_systemType);
            }

            public ulong GetMemoryBytes()
            {
                return _memoryBytes;
            }
        }

        /// <summary>
        /// Returns false when the native side could not gather device data; if the library itself
        /// cannot be loaded, the call throws instead of returning false.
        /// </summary>
        [DllImport("libMacOSNative.dylib")]
        static extern bool getDeviceInfo(out DeviceInfo deviceInfo);

        [ExcludeFromCodeCoverage]
        private readonly struct OSInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            private readonly string _version;
            [MarshalAs(UnmanagedType.U4)]
            private readonly int _majorVersion;
            [MarshalAs(UnmanagedType.U4)]
            private readonly int _minorVersion;

            /// <summary>
            /// GetOSInfo builds the struct in managed code; the marshal attributes matter only when
            /// the struct crosses into native code.
            /// </summary>
            public OSInfo(string name, string version)
            {
                _name = name;
                _version = version;
                _majorVersion = 0;
                _minorVersion = 0;

                // Needs at least two dot-separated parts; for example "14.2.1" gives major 14 and
                // minor 2, while "14" leaves both at 0. A non-numeric part makes int.Parse throw.
                var versionTokens = version.Split('.');
                if (versionTokens.Length >= 2)
                {
                    _majorVersion = int.Parse(versionTokens[0]);
                    _minorVersion = int.Parse(versionTokens[1]);
                }
            }

            public string GetName()
            {
                return new string(_name);
            }

            public string GetVersion()
            {
                return new string(_version);
            }

            /// <summary>
            /// Returned as decimal text, for example 14 gives "14"; "0" means the version had fewer
            /// than two dot-separated parts.
            /// </summary>
            public string GetMajorVersion()
            {
                return Convert.ToString(_majorVersion);
            }

            public string GetMinorVersion()
            {
                return Convert.ToString(_minorVersion);
            }
        }
        [DllImport("libMacOSNative.dylib")]
        static extern bool getOSInfo(out OSInfo osInfo);

        public EventDecorationAttributesGetter(ILogger<EventDecorationAttributesGetter> logger)
        {
            _logger = logger;
        }

        public void GetDecoration(out EventDecorationAttributes attributes)
        {
            // Placeholder defaults used for each group whose lookup fails; device and OS groups
            // fall back independently.
            string deviceName = "Not Available";
            string serialNo = "Not Available";
            string model = "Mac";
            string deviceMake = "Apple";

            string processor = "Unknown";
            string systemType = "Unknown";
            ulong memory = 0;

            string osNameVersion = "Mac OS X";
            // These fallback OS values are fixed and do not reflect the running system.
            string osVersion = "11.0.1";
            string osMajorVersion = "11";
            string osMinorVersion = "0";

            // The out struct is read only on success; on failure its fields are never touched.
            if (getDeviceInfo(out DeviceInfo deviceInfo))
            {
                deviceName = deviceInfo.GetComputerName();
                serialNo = deviceInfo.GetSerial();
                model = deviceInfo.GetModel();
                deviceMake = deviceInfo.GetVendor();

                processor = deviceInfo.GetProcessor();
                systemType = deviceInfo.GetSystemType();
                memory = deviceInfo.GetMemoryBytes();
            }
            else
            {
                _logger.LogError("getDeviceInfo failed. Using place holder values for device decorators.");
            }

            // OS details come from the system version plist through plutil, not from the native
            // getOSInfo import.
            if (GetOSInfo(out OSInfo osInfo))
            {
                osNameVersion = osInfo.GetName();
                osVersion = osInfo.GetVersion();
                osMajorVersion = osInfo.GetMajorVersion();
                osMinorVersion = osInfo.GetMinorVersion();
            }
            else
            {
                _logger.LogError("getOSInfo failed. Using place holder values for OS decorators.");
            }

            // Platform is the constant "macos", independent of either lookup.
            attributes = new EventDecorationAttributes()
            {
                Platform = "macos",
                DeviceName = deviceName,
                DeviceSerialNo = serialNo,
                DeviceModel = model,
                DeviceMake = deviceMake,
                
                Processor = processor,
                SystemType = systemType,
                MemoryBytes = memory,

                OSNameVersion = osNameVersion,
                OSVersion = osVersion,
                OSMajorVersion= osMajorVersion,
                OSMinorVersion = osMinorVersion
            };
        }

        /// <summary>
        /// Returns true only after both keys were found and parsed; every failure is logged and
        /// turned into false.
        /// </summary>
        private bool GetOSInfo(out OSInfo osInfo)
        {
            osInfo = default;
            try
            {
                // "-o -" sends the converted JSON to standard output instead of to a file, so it
                // can be read from the buffered result.
                var commandResult = Cli.Wrap("/usr/bin/plutil")
                    .WithArguments("-convert json /System/Library/CoreServices/SystemVersion.plist -o -")
                    .ExecuteBufferedAsync().Task.Result;

                // Each top-level value must convert to a string; a nested object or array value
                // throws, and the catch turns that into a false return.
                Dictionary<string, string>? decoratorStrings = JsonConvert.DeserializeObject<Dictionary<string, string>>(commandResult.StandardOutput);
                // A missing key throws KeyNotFoundException, and a null deserialization result
                // throws on indexing; both end in the catch, so the OS placeholders are used.
                osInfo = new OSInfo(decoratorStrings["ProductName"], decoratorStrings["ProductVersion"]);

                return true;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.LogError("Error GetOSInfo(): {errorStr}", e.Message);
            }
            // osInfo stays default here, with null name and version strings, so callers must check
            // the return value before reading it.
            return false;
        }
    }
}
