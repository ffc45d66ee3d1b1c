/*
 * Options that turn mixed mode on and supply the DeemTlmConfPath file path.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options;

[ExcludeFromCodeCoverage]
public class MixedModeOptions
{
   public bool MixedModeEnabled { get; set; }

   public string DeemTlmConfPath { get; set; }
}
