/*
 * Settings for socket communication: a socket path, a retry interval in milliseconds, and a retry
 * cap that defaults to 4.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options;

[ExcludeFromCodeCoverage]
public class UdsCommunicationSettings
{
   public string SocketPath { get; set; }

   public int ConnectionRetryIntervalInMilliseconds { get; set; }

   public int MaxRetryNumber { get; set; } = 4;
}
