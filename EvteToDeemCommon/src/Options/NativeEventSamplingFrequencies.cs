/*
 * Default sampling values for native event sources, each held in a uint property that
 * configuration can override. Only AppUnresponsiveCounters checks its input.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options
{
   [ExcludeFromCodeCoverage]
   public class NativeEventSamplingFrequencies
   {
      public uint MacOSPerfCounters { get; set; } = 150;
      public uint AppUnresponsiveCounters
      {
         get { return appUnresponsiveCounters; }
         set
         {
            // Values outside 5 to 30 inclusive fall back to 5 rather than being clamped, so 40
            // becomes 5, not 30.
            if (value < 5 || value > 30)
            {
               appUnresponsiveCounters = 5;
            }
            else
            {
               appUnresponsiveCounters = value;
            }
         }
      }
      /// <summary>
      /// The backing field starts at 5, the same as the fallback, so the value reads 5 when it is
      /// never set.
      /// </summary>
      private uint appUnresponsiveCounters = 5;

      public uint AppChangeCounters { get; set; } = 300;
      public uint AppCrashCounters { get; set; } = 400;
      public uint SystemCrashCounters { get; set; } = 350;
      public uint AppHangCounters { get; set; } = 420;
      public uint AssetInfoCounters { get; set; } = 18000;
      public uint SystemUpdateCounters { get; set; } = 330;
      public uint ServiceChangeCounters { get; set; } = 430;

      public uint ResourceConsumerSnapshotCounters { get; set; } = 5;
      public uint ResourceConsumerForwardingCounters { get; set; } = 300;

      /// <summary>
      /// Evaluates to 14400 (2 × 60 × 24 × 5).
      /// </summary>
      public uint NetworkRefreshCounters { get; set; } = 2 * 60 * 24 * 5;

      /// <summary>
      /// Evaluates to 600.
      /// </summary>
      public uint NetworkStatisticCounters { get; set; } = 10 * 60;
   }
}
