namespace EvteTo.Deem.MacOS.NativeWrappers.Utils;

/// <summary>
/// Interface for managing and interacting with native libraries
/// </summary>
public interface IOsQueryDatasourceLib : IDisposable
{
    /// <summary>
    /// Get handle to native library
    /// </summary>
    nint GetLibraryHandle();

    /// <summary>
    /// Get a delegate to a method in the native library
    /// </summary>
    /// <param name="procedureName">Name of the delegate method to retrieve</param>
    /// <typeparam name="TDelegate">Method signature to use for the delegate</typeparam>
    TDelegate GetDelegateNamed<TDelegate>(string procedureName);
}
