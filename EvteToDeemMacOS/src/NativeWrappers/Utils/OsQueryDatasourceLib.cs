/*
 * Loads the native osquery data source library once, at construction, and hands out typed
 * delegates for its exported functions by name. The one handle is shared by every lookup and is
 * released in Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers.Utils;

public class OsQueryDatasourceLib : IOsQueryDatasourceLib, IDisposable
{
    private const string LibFileName = "libOsqueryDataSource";

    private IntPtr libPtr;

    public OsQueryDatasourceLib()
    {
        string fullName = Library.GetFullLibraryName(LibFileName);
        this.libPtr = Library.LoadLibrary(fullName, Library.RTLD_NOW);
        // A zero handle means the load failed, and throwing here stops a half-initialised object
        // from being used.
        if (this.libPtr == IntPtr.Zero)
        {
            throw new System.DllNotFoundException($"Can't load: {fullName}");
        }
    }

    public IntPtr GetLibraryHandle()
    {
        return this.libPtr;
    }

    public TDelegate GetDelegateNamed<TDelegate>(string procedureName)
    {
        IntPtr procAddress = Library.GetProcAddress(libPtr, procedureName);
        if (procAddress == IntPtr.Zero)
        {
            throw new System.DllNotFoundException($"Can't get <{procedureName}> function from {LibFileName}");
        }

        // Wraps the raw export address in a managed delegate of the caller's type, so that type's
        // signature must match the native function.
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(procAddress);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Clearing the handle after freeing it makes a second Dispose call do nothing.
        if (this.libPtr != IntPtr.Zero)
        {
            Library.FreeLibrary(libPtr);
            this.libPtr = IntPtr.Zero;
        }
    }
}
