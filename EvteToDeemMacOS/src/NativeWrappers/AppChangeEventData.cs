using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <summary>
/// Fixed-size record filled by native code: field order and sizes must match the native struct
/// exactly. Strings are inline char arrays (1024 for the path, 256 for the rest), so a longer value
/// cannot be represented.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
[ExcludeFromCodeCoverage]
public struct AppChangeEventData
{
    [MarshalAs(UnmanagedType.U4)]
    public Int32 Method;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 10)]
    readonly string _path;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _name;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _version;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _shortVersion;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1 << 8)]
    readonly string _copyRight;

    /// <summary>
    /// Returns a copy of the marshalled path.
    /// </summary>
    public string GetPath()
    {
        return new string(_path);
    }
    public string GetName()
    {
        return new string(_name);
    }
    public string GetVersion()
    {
        return new string(_version);
    }
    public string GetShortVersion()
    {
        return new string(_shortVersion);
    }
    public string GetCopyRight()
    {
        return new string(_copyRight);
    }
}
