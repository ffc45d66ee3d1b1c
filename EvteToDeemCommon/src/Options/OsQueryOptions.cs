/*
 * Options for OsQuery: whether it runs as a service, a connection timeout in milliseconds, its
 * path and an extension socket.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options
{
   [ExcludeFromCodeCoverage]
   public class OsQueryOptions
   {
      public bool RunAsService { get; set; }

      public int ConnectionTimeoutMs { get; set; }

      public string Path { get; set; }

      public string ExtensionSocket { get; set; }
   }
}
