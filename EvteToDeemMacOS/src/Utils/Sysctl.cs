/*
 * Reads kernel values by name through libc's sysctlbyname, either as a timeval-shaped timestamp
 * turned into milliseconds or as a UTF-8 string. Both readers allocate an unmanaged buffer and
 * free it in a finally block. Both also log any exception and return false instead of throwing,
 * which leaves a default out value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.MacOS.Utils
{
    [ExcludeFromCodeCoverage]
    public class Sysctl : ISysctl
    {
        /// <summary>
        /// Two 64-bit fields matching a timeval; its marshaled size of 16 bytes is both the buffer
        /// size and the length passed to sysctlbyname.
        /// </summary>
        private struct Timeval
        {
            public long Second;
            public long USecond;
        }
        private readonly ILogger<Sysctl> _logger;
        public Sysctl(ILogger<Sysctl> logger)
        {
            _logger = logger;
        }

        [DllImport("libc", EntryPoint="sysctlbyname")]
        static extern int sysctlbyname(
            [MarshalAs(UnmanagedType.LPStr)] string name,
            nint data,
            ref nint dataLen,
            nint newPtr,
            nint newLen);

        public bool TryGetTimestampValue(string key, out long value)
        {
            bool retVal= false;
            IntPtr dataBuffer = IntPtr.Zero;

            value = 0;
            try
            {
                Timeval data = new Timeval
                {
                    Second = 0,
                    USecond = 0
                };
                // dataLen is in and out: it carries the buffer size in and the byte count the
                // kernel wrote out.
                IntPtr dataLen = Marshal.SizeOf(data);
                dataBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(data));

                if (sysctlbyname(key,
                        dataBuffer,
                        ref dataLen,
                        IntPtr.Zero,
                        IntPtr.Zero) == 0)
                {
                    Timeval time = Marshal.PtrToStructure<Timeval>(dataBuffer);
                    // Converts to milliseconds. For example, 1700000000 s and 250000 µs give
                    // 1700000000000 + 250 = 1700000000250, and the fraction is cut off by the long
                    // cast.
                    value = (long)((time.Second * 1000.0) + (time.USecond / 1000.0));
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error reading sysctl info. {error}", e.ToString());
            }
            finally
            {
                if (dataBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataBuffer);
                }
            }
            return retVal;
        }

        public bool TryGetStringValue(string key, out string value)
        {
            bool retVal= false;
            IntPtr dataBuffer = IntPtr.Zero;

            // Returned unchanged whenever either sysctl call fails or an exception occurs.
            value = "Not Available";
            try
            {
                // The first call passes no buffer, so sysctlbyname only writes the needed byte
                // count into dataLen. The second call then fills a buffer of exactly that size.
                IntPtr dataLen = IntPtr.Zero;
                if (sysctlbyname(key,
                            IntPtr.Zero,
                            ref dataLen,
                            IntPtr.Zero,
                            IntPtr.Zero) == 0)
                {
                    dataBuffer = Marshal.AllocHGlobal(dataLen.ToInt32());
                    if (sysctlbyname(key,
                            dataBuffer,
                            ref dataLen,
                            IntPtr.Zero,
                            IntPtr.Zero) == 0)
                    {
                        // Reads bytes up to the first NUL terminator and decodes them as UTF-8.
                        value = Marshal.PtrToStringUTF8(dataBuffer);
                        retVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error reading sysctl info. {error}", e.ToString());
            }

            finally
            {
                if (dataBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataBuffer);
                }
            }
            return retVal;
        }
    }
}
