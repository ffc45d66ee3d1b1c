/*
 * Options for a deployment endpoint, a flag to override the hub-provided endpoint, and normal and
 * fast send intervals in seconds.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options;

[ExcludeFromCodeCoverage]
public class IntelligenceOptions
{
   public string DeploymentEndpoint { get; set; }


   public bool OverrideHubProvidedEndpoint { get; set; }


   public int SendFrequencyInSeconds { get; set; }

   public int FastSendFrequencyInSeconds { get; set; }
}
