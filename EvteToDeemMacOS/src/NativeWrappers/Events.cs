/*
 * Declares the sequential layouts the native library fills for system crash, app hang, asset,
 * system update, service, resource-usage and app-unresponsive events. Text arrives as pointers to
 * null-terminated strings rather than inline buffers, so each getter decodes its pointer with
 * Marshal.PtrToStringAnsi at call time, and a null pointer yields null. Numeric fields are copied
 * as plain values and returned unchanged. Field order and widths must match the native
 * definitions, since sequential layout places each field at its natural alignment.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct SystemCrashEventData
{
    /// <summary>
    /// The struct does not own these pointers. The getters read through them on every call, so they
    /// give meaningful text only while the native memory they point to is still valid.
    /// </summary>
    readonly IntPtr _crashPath;
    readonly IntPtr _version;
    readonly IntPtr _process;
    readonly IntPtr _stackTrace;

    /// <summary>
    /// Placed after four pointers, so on 64-bit it starts at offset 32 with no padding.
    /// </summary>
    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _crashTime;

    // Helpers: strings would be retrieved as UTF-8 encoded
    public string? GetCrashPath()
    {
        return Marshal.PtrToStringAnsi(_crashPath);
    }
    public string? GetVersion()
    {
        return Marshal.PtrToStringAnsi(_version);
    }
    public string? GetProcess()
    {
        return Marshal.PtrToStringAnsi(_process);
    }
    public string? GetStackTrace()
    {
        return Marshal.PtrToStringAnsi(_stackTrace);
    }

    public UInt64 GetCrashTimestamp()
    {
        return _crashTime;
    }
}


[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AppHangEventData
{
    readonly IntPtr _application;
    readonly IntPtr _version;
    readonly IntPtr _appPath;
    readonly IntPtr _publisher;

    /// <summary>
    /// The duration is returned as the raw native count; no unit conversion happens here.
    /// </summary>
    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _duration;

    // Helpers: strings would be retrieved as UTF-8 encoded
    public string? GetApplication()
    {
        return Marshal.PtrToStringAnsi(_application);
    }
    public string? GetVersion()
    {
        return Marshal.PtrToStringAnsi(_version);
    }
    public string? GetAppPath()
    {
        return Marshal.PtrToStringAnsi(_appPath);
    }
    public string? GetPublisher()
    {
        return Marshal.PtrToStringAnsi(_publisher);
    }
    public UInt64 GetDuration()
    {
        return _duration;
    }
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AssetEventData
{
    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _memoryBytes;

    readonly IntPtr _processor;
    readonly IntPtr _firmwareVersion;
    readonly IntPtr _systemType;
    readonly IntPtr _timeZone;

    /// <summary>
    /// Sequential layout places this 8-byte value after the four pointers, and the 4-byte
    /// percentage follows it directly.
    /// </summary>
    [MarshalAs(UnmanagedType.R8)]
    readonly Double _diskFreeSpace;

    [MarshalAs(UnmanagedType.R4)]
    readonly Single _diskFreeSpacePercentage;

    public UInt64 GetMemoryBytes()
    {
        return _memoryBytes;
    }

    public string? GetProcessor()
    {
        return Marshal.PtrToStringAnsi(_processor);
    }

    public string? GetFirmwareVersion()
    {
        return Marshal.PtrToStringAnsi(_firmwareVersion);
    }

    public string? GetSystemType()
    {
        return Marshal.PtrToStringAnsi(_systemType);
    }

    public string? GetTimeZone()
    {
        return Marshal.PtrToStringAnsi(_timeZone);
    }

    public Double GetDiskFreeSpace()
    {
        return _diskFreeSpace;
    }

    public Single GetDiskFreeSpacePercentage()
    {
        return _diskFreeSpacePercentage;
    }
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct SystemUpdateEventData
{
    /// <summary>
    /// GetName reads only zero as an install; any other value, not just one, is reported as an
    /// uninstall.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)]
    public Int32 _type; // Install or Uninstall

    readonly IntPtr   _title;
    readonly IntPtr   _revisionNumber;

    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _timestamp;

    /// <summary>
    /// For example, _type 0 gives "Patch Install", while 1 or -5 both give "Patch Uninstall".
    /// </summary>
    public string GetName()
    {
        if (_type == 0)
            return "Patch Install";
        else
            return "Patch Uninstall";
    }

    public UInt64 GetTimestamp()
    {
        return _timestamp;
    }

    public string? GetTitle()
    {
        return Marshal.PtrToStringAnsi(_title);
    }

    /// <summary>
    /// A missing or empty revision is reported as "Unknown".
    /// </summary>
    public string GetRevisionNumber()
    {
        // A null pointer decodes to null, which IsNullOrEmpty treats the same as an empty string.
        string? ret = Marshal.PtrToStringAnsi(_revisionNumber);
        if (!string.IsNullOrEmpty(ret))
            return ret;
        else
            return "Unknown";
    }

}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct ServiceEventData
{
    [MarshalAs(UnmanagedType.U4)]
    public Int32      EventType;

    /// <summary>
    /// Sequential layout aligns this 8-byte field, so on common 64-bit targets four padding bytes
    /// follow EventType. The native struct needs the same member order for Pid and the pointers to
    /// line up.
    /// </summary>
    [MarshalAs(UnmanagedType.U8)]
    public UInt64     Timestamp;

    [MarshalAs(UnmanagedType.U4)]
    public Int32      Pid;

    readonly IntPtr   _serviceName;
    readonly IntPtr   _imageName;
    readonly IntPtr   _userName;

    public string? GetImageName()
    {
        return Marshal.PtrToStringAnsi(_imageName);
    }

    public string? GetServiceName()
    {
        return Marshal.PtrToStringAnsi(_serviceName);
    }

    public string? GetUserName()
    {
        return Marshal.PtrToStringAnsi(_userName);
    }
}

/// <summary>
/// The three GPU percentages are separate fixed fields rather than an array, so this layout has
/// exactly three GPU slots. The user and package-name pointers come last.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AppResourceConsumerData
{
    [MarshalAs(UnmanagedType.U4)]
    public readonly UInt32 ProcessCount;

    [MarshalAs(UnmanagedType.R4)]
    public readonly Single CpuUsagePercent;

    [MarshalAs(UnmanagedType.R4)]
    public readonly Single MemoryUsagePercent;

    [MarshalAs(UnmanagedType.U8)]
    public readonly UInt64 DiskIOBytesPerSec;

    [MarshalAs(UnmanagedType.U8)]
    public readonly UInt64 NetworkInterfaceBytesPerSec;

    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent0;
    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent1;
    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent2;

    readonly IntPtr user;
    readonly IntPtr packageName;

    public string? GetUser()
    {
        return Marshal.PtrToStringAnsi(user);
    }
    public string? GetPackageName()
    {
        return Marshal.PtrToStringAnsi(packageName);
    }
}

// same structure for DeviceResourceConsumerData on mac
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct DeviceResourceConsumerData
{
    /// <summary>
    /// This matches AppResourceConsumerData without ProcessCount, and it has three GPU-name
    /// pointers in place of user and package name. The name getters read those pointers in the same
    /// 0-to-2 order as the percentage fields.
    /// </summary>
    [MarshalAs(UnmanagedType.R4)]
    public readonly Single CpuUsagePercent;

    [MarshalAs(UnmanagedType.R4)]
    public readonly Single MemoryUsagePercent;

    [MarshalAs(UnmanagedType.U8)]
    public readonly UInt64 DiskIOBytesPerSec;

    [MarshalAs(UnmanagedType.U8)]
    public readonly UInt64 NetworkInterfaceBytesPerSec;

    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent0;
    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent1;
    [MarshalAs(UnmanagedType.R4)]
    public readonly Single GpuUsagePercent2;

    readonly IntPtr gpuName0;
    readonly IntPtr gpuName1;
    readonly IntPtr gpuName2;

    public string? GetGpuName0 ()
    {
        return Marshal.PtrToStringAnsi(gpuName0);
    }
    public string? GetGpuName1 ()
    {
        return Marshal.PtrToStringAnsi(gpuName1);
    }
    public string? GetGpuName2 ()
    {
        return Marshal.PtrToStringAnsi(gpuName2);
    }
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AppUnresponsiveEventData
{
    /// <summary>
    /// Public and readable directly, unlike most other fields here, which are reached only through
    /// getters; GetPid returns the same value.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)]
    public readonly Int32 _pid;

    readonly IntPtr _application;
    readonly IntPtr _appPath;
    readonly IntPtr _user;
    readonly IntPtr _version;
    readonly IntPtr _publisher;

    /// <summary>
    /// Last field, after five pointers; on 64-bit it starts at offset 48, because the 4-byte pid is
    /// padded to 8 before the first pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _duration;

    public Int32 GetPid()
    {
        return _pid;
    }

    public string? GetApplication()
    {
        return Marshal.PtrToStringAnsi(_application);
    }
    public string? GetAppPath()
    {
        return Marshal.PtrToStringAnsi(_appPath);
    }
    public string? GetUser()
    {
        return Marshal.PtrToStringAnsi(_user);
    }
    public string? GetVersion()
    {
        return  Marshal.PtrToStringAnsi(_version);
    }
    public string? GetPublisher()
    {
        return Marshal.PtrToStringAnsi(_publisher);
    }
    public UInt64 GetDuration()
    {
        return _duration;
    }
}
