/*
 * Loads native libraries and looks up their exported functions on Windows, Linux and macOS,
 * choosing at each call between the kernel32 and libdl entry points. GetFullLibraryName builds the
 * path a caller passes to LoadLibrary. The returned handle feeds GetProcAddress, and FreeLibrary
 * releases it. Handles are not tracked here, so callers own them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Globalization;

namespace EvteTo.Deem.MacOS.NativeWrappers.Utils;

[ExcludeFromCodeCoverage]
public static class Library
{
    #region Imports

    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
    private static extern IntPtr WindowsLoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
    private static extern IntPtr WindowsGetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
    private static extern bool WindowsFreeLibrary(IntPtr hModule);


    /// <summary>
    /// On Linux dlopen and friends come from libdl.so.2; the dylib variants below are used on macOS.
    /// </summary>
    [DllImport("libdl.so.2", EntryPoint = "dlopen")]
    private static extern IntPtr LinuxLoadLibrary(string libToLoad, Int32 flags);

    [DllImport("libdl.so.2", EntryPoint = "dlsym")]
    private static extern IntPtr LinuxGetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("libdl.so.2", EntryPoint = "dlclose")]
    private static extern int LinuxFreeLibrary(IntPtr hModule);


    /// <summary>
    /// P/Invoke resolves a library on its first call, so these libdl.dylib imports load only when
    /// the OSX branch runs, and the Linux ones never load on macOS.
    /// </summary>
    [DllImport("libdl.dylib", EntryPoint = "dlopen")]
    private static extern IntPtr OSXLoadLibrary(string libToLoad, Int32 flags);

    [DllImport("libdl.dylib", EntryPoint = "dlsym")]
    private static extern IntPtr OSXGetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("libdl.dylib", EntryPoint = "dlclose")]
    private static extern int OSXFreeLibrary(IntPtr hModule);

    #endregion

    #region Constants

    /// <summary>
    /// Tells dlopen to resolve all symbols at load time, so an unresolved symbol fails the load
    /// instead of a later call; the Windows path ignores the flags.
    /// </summary>
    public const Int32 RTLD_NOW = 0x0002; // For dlopen's flags

    #endregion

    #region Methods

    public static string? AssemblyDirectory
    {
        get
        {
            // Goes through Uri so that a percent-escaped location is unescaped; for example, a
            // Location of /opt/app/lib/x.dll yields /opt/app/lib.
            var codeBase                 = new UriBuilder(new Uri(System.Reflection.Assembly.GetExecutingAssembly().Location, UriKind.Absolute).AbsoluteUri);
            var path                     = Uri.UnescapeDataString(codeBase.Path);
            return Path.GetDirectoryName(path);
        }
    }

    public static IntPtr LoadLibrary(string libToLoad, int flags)
    {
        // Linux is tested before OSX and Windows; an unrecognised platform throws
        // NotSupportedException rather than returning a zero handle.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return LinuxLoadLibrary(libToLoad, flags);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return OSXLoadLibrary(libToLoad, flags);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The flags argument is dropped here because LoadLibrary takes none.
            return WindowsLoadLibrary(libToLoad);
        }
        else
        {
            throw new NotSupportedException("Not supported platform");
        }
    }

    public static IntPtr GetProcAddress(IntPtr hModule, string procedureName)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return LinuxGetProcAddress(hModule, procedureName);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return OSXGetProcAddress(hModule, procedureName);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return WindowsGetProcAddress(hModule, procedureName);
        }
        throw new NotSupportedException("Not supported platform");
    }

    public static bool FreeLibrary(IntPtr hModule)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // dlclose reports success with 0, so that result is mapped to true to match the
            // Windows BOOL result.
            return LinuxFreeLibrary(hModule) == 0;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return OSXFreeLibrary(hModule) == 0;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return WindowsFreeLibrary(hModule);
        }
        throw new NotSupportedException("Not supported platform");
    }

    public static string GetFullLibraryName(string baseLibName)
    {
        string osNamePrefix;
        string extension;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            osNamePrefix = "windows";
            extension = "dll";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            osNamePrefix = "osx";
            extension = "dylib";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            osNamePrefix = "linux";
            extension = "so";
        }
        else
        {
            throw new NotSupportedException("Not supported platform");
        }

        // Lowercases the enum name; for example, Architecture.Arm64 becomes "arm64" and X64
        // becomes "x64".
        var architecturePostfix = RuntimeInformation.ProcessArchitecture.ToString().ToLower(CultureInfo.CurrentCulture);

        // For base name libMacOSNative on an Arm64 Mac this gives <assembly
        // dir>/native_bin/osx-arm64/libMacOSNative.dylib. No lib prefix is added to the base name,
        // and forward slashes are used on every platform.
        return $"{Library.AssemblyDirectory}/native_bin/{osNamePrefix.ToLower(CultureInfo.CurrentCulture)}-{architecturePostfix}/{baseLibName}.{extension}";
    }
    #endregion
}
