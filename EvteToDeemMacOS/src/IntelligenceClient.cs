/*
 * SendEvent and GetConfig both go through GetAccessToken. Under a one-slot semaphore, it returns
 * the cached access token or builds one: it gets a device token from the auth token provider, uses
 * it to fetch and keep the deployment description, then posts it to the deployment's auth
 * endpoint. Once fetched, the deployment record lasts for the life of the object and supplies the
 * hosts for uploads, the auth call and the config read. The access token is dropped by
 * ResetTokenCache, which SendForJson also calls on a 401 or 403, and the next call fetches a new
 * one. Both public methods turn failures into a false or null result instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.Targets.Intelligence.Config;
using EvteTo.Deem.Common.UemClient;

namespace EvteTo.Deem.MacOS
{
    /// <summary>
    /// Client of the analytics service: finds the deployment with the device-services token, trades
    /// that token for an access token, uploads event batches and reads the remote config.
    /// </summary>
    public class IntelligenceClient : IEventProxy, IDeemRemoteConfigProvider
    {
        private const string DeploymentApiUrl = "https://{0}/intelligence/deployment";
        private const string ConfigApiUrl = "https://{0}/deem/config";
        private const string ProtobufContentType = "application/x-protobuf";

        private readonly IHttpClientFactory httpClientFactory;
        private readonly IIntelligenceAuthTokenProvider authTokenProvider;
        private readonly IHubClient hubClient;
        private readonly IntelligenceOptions options;
        private readonly ILogger<IntelligenceClient> logger;
        /// <summary>
        /// Serializes token fetches so concurrent callers share one result. deployments is written
        /// only while this lock is held.
        /// </summary>
        private readonly SemaphoreSlim tokenLock = new(1, 1);
        /// <summary>
        /// Never cleared, including by ResetTokenCache, so every new access token is requested from
        /// the same deployment.
        /// </summary>
        private IntelligenceDeployments? deployments;
        private IntelligenceAccessToken? accessToken;

        public IntelligenceClient(
            IHttpClientFactory httpClientFactory,
            IIntelligenceAuthTokenProvider authTokenProvider,
            IHubClient hubClient,
            IOptions<IntelligenceOptions> options,
            ILogger<IntelligenceClient> logger)
        {
            this.httpClientFactory = httpClientFactory;
            this.authTokenProvider = authTokenProvider;
            this.hubClient = hubClient;
            this.options = options.Value;
            this.logger = logger;
        }

        public async Task<Tuple<bool, HttpResponseMessage>> SendEvent(byte[] eventData)
        {
            // An empty batch has nothing to send and counts as sent.
            if (eventData == null || eventData.Length == 0)
            {
                return Tuple.Create<bool, HttpResponseMessage>(true, null);
            }

            try
            {
                var token = await this.GetAccessToken();
                if (token == null)
                {
                    // With no token nothing is sent, and the caller gets false with no response,
                    // the same shape as the exception path below.
                    return Tuple.Create<bool, HttpResponseMessage>(false, null);
                }

                // deployments is non-null here, because GetAccessToken returns a token only after
                // that field has been set.
                var url = "https://" + this.deployments!.DpaEventProxyHost + this.deployments.DpaEventProxyPath;
                var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(eventData) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(ProtobufContentType);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The response is returned to the caller undisposed, so the caller owns it.
                var response = await this.CreateClient().SendAsync(request);
                // A 401 or 403 here does not clear the token cache, unlike in SendForJson; the
                // status simply goes back to the caller in the tuple.
                if (!response.IsSuccessStatusCode)
                {
                    this.logger.LogError("Error calling the event proxy api '{StatusCode}' : '{ReasonPhrase}'", response.StatusCode, response.ReasonPhrase);
                }

                return Tuple.Create(response.IsSuccessStatusCode, response);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error sending events to the event proxy: {ErrorStr}", ex.Message);
                return Tuple.Create<bool, HttpResponseMessage>(false, null);
            }
        }

        /// <summary>
        /// Not taken under tokenLock. The next GetAccessToken sees null and fetches a new token.
        /// </summary>
        public void ResetTokenCache()
        {
            this.accessToken = null;
        }

        public async Task<DeemRemoteConfig> GetConfig()
        {
            try
            {
                var token = await this.GetAccessToken();
                if (token == null)
                {
                    return null;
                }

                var config = await this.SendForJson<DeemRemoteConfigJson>(HttpMethod.Get, string.Format(ConfigApiUrl, this.deployments!.ConfigHost), token);
                // The remote config arrives wrapped in an object and only its Data is returned. A
                // failed call or an empty body gives null.
                return config?.Data;
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error receiving the remote config: {ErrorStr}", ex.Message);
                return null;
            }
        }

        private HttpClient CreateClient()
        {
            return this.httpClientFactory.CreateClient(nameof(IntelligenceClient));
        }

        /// <summary>
        /// The access token, fetched with a device-services token on first use and kept until
        /// ResetTokenCache. Null when it can't be had.
        /// </summary>
        private async Task<string?> GetAccessToken()
        {
            await this.tokenLock.WaitAsync();
            try
            {
                // No expiry is checked here. The cached token is reused until ResetTokenCache
                // clears it, either directly or through a 401 or 403 in SendForJson.
                if (this.accessToken != null)
                {
                    return this.accessToken.Token;
                }

                var deviceToken = await this.authTokenProvider.GetIntelligenceAuthToken();
                // A missing provider result and an empty token are treated alike: a warning is
                // logged, null is returned and nothing is cached.
                if (deviceToken == null || string.IsNullOrEmpty(deviceToken.Token))
                {
                    this.logger.LogWarning("No device services token for the analytics service yet");
                    return null;
                }

                // The deployment is fetched only while none is stored. A failed fetch leaves the
                // field null, so the next call tries again.
                this.deployments ??= await this.GetDeployments(deviceToken.Token);
                if (this.deployments == null)
                {
                    return null;
                }

                var url = "https://" + this.deployments.DpaAuthHost + this.deployments.DpaAuthPath;
                this.logger.LogInformation("Trying to receive access token from: {Url}", url);
                // A failed auth call stores null, so the next call starts over with a fresh device
                // token.
                this.accessToken = await this.SendForJson<IntelligenceAccessToken>(HttpMethod.Post, url, deviceToken.Token);
                return this.accessToken?.Token;
            }
            finally
            {
                this.tokenLock.Release();
            }
        }

        private Task<IntelligenceDeployments?> GetDeployments(string deviceToken)
        {
            // With OverrideHubProvidedEndpoint set, DeploymentEndpoint is used as given. Otherwise
            // the hub's BaseUrl fills the template, and if no hub settings exist yet, the
            // formatted URL has an empty host.
            var url = this.options.OverrideHubProvidedEndpoint
                ? this.options.DeploymentEndpoint
                : string.Format(DeploymentApiUrl, this.hubClient.CurrentHubSettings?.BaseUrl);
            this.logger.LogInformation("Trying to receive deployment from: {Url}", url);
            return this.SendForJson<IntelligenceDeployments>(HttpMethod.Get, url, deviceToken);
        }

        private async Task<T?> SendForJson<T>(HttpMethod method, string url, string bearerToken) where T : class
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            // Disposed here, unlike SendEvent's response, since only the parsed body leaves this
            // method.
            using var response = await this.CreateClient().SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                this.logger.LogError("Error calling '{Url}' '{StatusCode}' : '{ReasonPhrase}'", url, response.StatusCode, response.ReasonPhrase);
                // A refused access token (of the config read) is dropped, as the Forwarder does for
                // uploads, so that the next call fetches a fresh one.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    this.ResetTokenCache();
                }

                return null;
            }

            // Newtonsoft's default settings apply, and an empty body deserializes to null.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
