/*
 * Receives a native app-crash record by value. Application and module text sits in fixed inline
 * ANSI buffers, 1024 characters for the two paths and 256 for the rest. Three 64-bit values for
 * the crash time and the app and module timestamps are interleaved with that text. String getters
 * return new copies, and numeric getters return the stored values unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AppCrashEventData
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _application;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 10)]
    readonly string _appPath;

    /// <summary>
    /// This value sits between text buffers, so the field order here must match the native struct
    /// exactly; moving it would shift the offset of every later field.
    /// </summary>
    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _crashTime;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _version;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _publisher;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _user;

    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _moduleTimeStamp;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _module;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 10)]
    readonly string _modulePath;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _moduleVersion;

    [MarshalAs(UnmanagedType.U8)]
    readonly UInt64 _appTimeStamp;

    public string GetApplication()
    {
        return new string(_application);
    }
    public string GetAppPath()
    {
        return new string(_appPath);
    }
    /// <summary>
    /// Reads _version; the module version has its own buffer and getter.
    /// </summary>
    public string GetAppVersion()
    {
        return new string(_version);
    }
    public string GetAppPublisher()
    {
        return new string(_publisher);
    }
    /// <summary>
    /// Returns _appTimeStamp, the last field in the layout, not the crash time.
    /// </summary>
    public UInt64 GetAppTimestamp()
    {
        return _appTimeStamp;
    }

    public UInt64 GetCrashTime()
    {
        return _crashTime;
    }

    public string GetUser()
    {
        return new string(_user);
    }

    public string GetModule()
    {
        return new string(_module);
    }
    public string GetModulePath()
    {
        return new string(_modulePath);
    }
    public string GetModuleVersion()
    {
        return new string(_moduleVersion);
    }
    public UInt64 GetModuleTimestamp()
    {
        return _moduleTimeStamp;
    }
}
