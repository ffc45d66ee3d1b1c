/*
 * Severity levels for native log lines, from Verbose (0) to Critical (4).
 */
#region

using Microsoft.Extensions.Logging;

#endregion

namespace EvteTo.Deem.MacOS.NativeWrappers;

public enum NativeLogLevel
{
    Verbose,
    Information,
    Warning,
    Error,
    Critical
}
