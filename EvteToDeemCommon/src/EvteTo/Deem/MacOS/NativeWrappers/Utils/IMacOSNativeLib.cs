/*
 * Contract for a disposable native library that exposes its raw handle and returns named
 * procedures as typed delegates.
 */
using System;

namespace EvteTo.Deem.MacOS.NativeWrappers.Utils
{
    public interface IMacOSNativeLib : IDisposable
    {
        public IntPtr GetLibraryHandle();

        public TDelegate GetDelegateNamed<TDelegate>(string procedureName);
    }
}
