/*
 * Plain data holders with no logic: one wraps a single token string, the other groups a request's
 * target, HTTP method, content type and encoding, and access token with device identifiers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace EvteTo.Deem.Common.UemClient
{
    [ExcludeFromCodeCoverage]
    public class IntelligenceAuthToken
    {
        public string Token { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class UemSettings
    {
        public string TargetUrl { get; set; }
        /// <summary>
        /// Holds a System.Net.Http method object, such as HttpMethod.Post, rather than its name as
        /// a string.
        /// </summary>
        public HttpMethod HttpMethod { get; set; }
        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public string AccessToken { get; set; }

        public string DeviceUuid { get; set; }
        public string DeviceUdid { get; set; }
        public string Hmac { get; set; }
        public string PackageId { get; set; }
    }
}
