/*
 * Holds one deployment's id with the hosts and paths of its config, auth and event-proxy
 * endpoints; it only stores these values and checks none of them.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Targets.Intelligence.Config
{
    [ExcludeFromCodeCoverage]
    public class IntelligenceDeployments
    {
        public string DeploymentId { get; set; }
        public string ConfigHost { get; set; }
        public string DpaAuthHost { get; set; }
        public string DpaAuthPath { get; set; }
        public string DpaEventProxyHost { get; set; }
        public string DpaEventProxyPath { get; set; }
    }
}
