/*
 * Plain settings holder with a path and a monitoring frequency in seconds.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options;

[ExcludeFromCodeCoverage]
public class InstallationOptions
{
    public string Path { get; set; }
    public int MonitorFrequencyInSeconds { get; set; }
}
