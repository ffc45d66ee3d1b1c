/*
 * Options giving an install config path, a local config path and a monitoring frequency in
 * seconds.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options
{
   [ExcludeFromCodeCoverage]
   public class DeemDisablementOptions
   {
      public string InstallConfigPath { get; set; }

      public string LocalConfigPath { get; set; }

      public int MonitorFrequencyInSeconds { get; set; }
   }
}
