/*
 * These sequential structs with 4-byte packing mirror native user-session and process event
 * records. They expose string pointers through getters that return null when a pointer is zero.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EvteTo.Deem.MacOS.NativeWrappers;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct UserEventData
{
  [MarshalAs(UnmanagedType.U4)]
  public int EventType;

  [MarshalAs(UnmanagedType.U4)]
  public int Uid;

  [MarshalAs(UnmanagedType.U4)]
  public int Sid;

  /// <summary>
  /// Each of these bools is marshalled as a single byte, so the matching native fields must be one
  /// byte wide.
  /// </summary>
  [MarshalAs(UnmanagedType.U1)]
  public bool IsFromLoginWindow;

  [MarshalAs(UnmanagedType.U1)]
  public bool IsAlreadyLogon;

  public IntPtr Username;

  public string? GetUsername()
  {
    return Marshal.PtrToStringAnsi(Username);
  }
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
[ExcludeFromCodeCoverage]
public struct ProcessEventData
{
  [MarshalAs(UnmanagedType.U4)]
  public int EventType;

  [MarshalAs(UnmanagedType.U4)]
  public int ProcessType;

  [MarshalAs(UnmanagedType.U4)]
  public int Pid;

  [MarshalAs(UnmanagedType.U4)]
  public int ParentId;

  [MarshalAs(UnmanagedType.U4)]
  public int Uid;

  [MarshalAs(UnmanagedType.U4)]
  public int Ruid;

  [MarshalAs(UnmanagedType.U4)]
  public int Sid;

  [MarshalAs(UnmanagedType.U4)]
  public int ExitCode;

  public IntPtr Path;

  [MarshalAs(UnmanagedType.U4)]
  public int NArgs;

  public IntPtr Args;

  public IntPtr UserName;
  public IntPtr Publisher;
  public IntPtr Version;

  public string? GetPath()
  {
    return Marshal.PtrToStringAnsi(Path);
  }

  /// <summary>
  /// Treats Args as an array of NArgs string pointers and reads each entry with PtrToStringAuto, so
  /// a zero entry leaves null in its slot. A count of zero returns a shared empty array without
  /// touching Args.
  /// </summary>
  public unsafe string?[] GetArgs()
  {
    if (NArgs == 0) {
      return Array.Empty<string>();
    }

    var args = new string?[NArgs];

    for (var argI = 0; argI < NArgs; argI++) {
      // The char** cast only serves to index pointer-sized slots in Args; each pointer found there
      // is handed to the marshaller, and no char is read through it here.
      var data = ((char**)Args.ToPointer())[argI];
      var ptrToStr = new IntPtr(data);
      args[argI] = Marshal.PtrToStringAuto(ptrToStr);
    }

    return args;
  }

  public string? GetUserName()
  {
    return Marshal.PtrToStringAnsi(UserName);
  }

  public string? GetPublisher()
  {
    return Marshal.PtrToStringAnsi(Publisher);
  }

  public string? GetVersion()
  {
    return Marshal.PtrToStringAnsi(Version);
  }
}
