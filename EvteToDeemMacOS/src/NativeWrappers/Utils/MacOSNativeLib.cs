/*
 * Owns one handle to libMacOSNative, which the constructor loads with RTLD_NOW from the
 * per-platform native_bin folder. It hands out typed delegates for the library's exported
 * functions until Dispose releases the handle.
 */
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers.Utils;

#pragma warning disable CA1063

public class MacOSNativeLib : IMacOSNativeLib, IDisposable
{
    // Constants
    const string LibFileName = "libMacOSNative";

    nint libPtr;

    // Constructor
    public MacOSNativeLib()
    {
        // Load the library
        string libraryToLoad = Library.GetFullLibraryName(LibFileName);
        libPtr = Library.LoadLibrary(libraryToLoad, Library.RTLD_NOW);
        if (libPtr == IntPtr.Zero)
           throw new DllNotFoundException("Can't load: " + libraryToLoad);
    }

    // Interfaces to essentials wrapper functions
    public IntPtr GetLibraryHandle() => libPtr;
        
        
    // Get a delegate for a function inside libMacOSNative
    public TDelegate GetDelegateNamed<TDelegate>(string procedureName)
    {
        // Delegates obtained here point into the loaded library, so they must not be called after
        // Dispose frees it.
        IntPtr procAddr = Library.GetProcAddress(libPtr, procedureName);
           
        if (procAddr == IntPtr.Zero)
           throw new DllNotFoundException("Can't get <" + procedureName + "> function from libMacOSNative");
           
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(procAddr);
    }

    // Freeing
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (libPtr != IntPtr.Zero)
        {
            Library.FreeLibrary(libPtr);
            // Zeroing the handle means repeated Dispose calls free the library only once.
            libPtr = IntPtr.Zero;
        }
    }
}

#pragma warning restore CA1063
