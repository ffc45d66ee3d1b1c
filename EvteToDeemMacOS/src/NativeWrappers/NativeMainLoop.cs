/*
 * Calls the native library's main-loop start and stop entry points, and a lock-guarded initDone
 * flag makes repeated starts, or stops without a start, do nothing. The flag is changed inside the
 * lock, but the native call runs after the lock is released.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;

namespace EvteTo.Deem.MacOS.NativeWrappers;

[ExcludeFromCodeCoverage]
public class NativeMainLoop : INativeMainLoopApi, IDisposable
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void NativeInitMainLoop();

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void NativeExitMainLoop();

  private readonly IMacOSNativeLib _macOSNativeLib;

  private bool initDone = false;
  private readonly object lockObj = new object();

  public NativeMainLoop(IMacOSNativeLib macOSNativeLib)
  {
    _macOSNativeLib = macOSNativeLib;
  }

  public void InitMainLoop()
  {
    lock (lockObj)
    {
      if (initDone)
      {
        return;
      }

      initDone = true;
    }

    // The delegate is looked up by its exported name on every call and is not cached.
    _macOSNativeLib.GetDelegateNamed<NativeInitMainLoop>("initMainLoop").Invoke();
  }

  public void ExitMainLoop()
  {
    lock (lockObj)
    {
      if (!initDone)
      {
        return;
      }

      initDone = false;
    }

    _macOSNativeLib.GetDelegateNamed<NativeExitMainLoop>("exitMainLoop").Invoke();
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing)
  {
  }
}
