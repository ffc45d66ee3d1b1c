/*
 * Maps the JSON key access_token onto Token when Newtonsoft.Json deserializes into this class.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace EvteTo.Deem.Common.Targets.Intelligence.Config
{
    [ExcludeFromCodeCoverage]
    public class IntelligenceAccessToken
    {
        [JsonProperty("access_token")]
        public string Token { get; set; }
    }
}
