/*
 * Holds the native cache path as a configurable options object.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options;

[ExcludeFromCodeCoverage]
public class NativeCacheOptions
{
   public string Path { get; set; }
}
