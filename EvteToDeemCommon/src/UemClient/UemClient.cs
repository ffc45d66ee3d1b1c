/*
 * Obtains a JWT from the device service using HMAC-signed requests built from the latest hub
 * settings. Settings arrive through the hub client's NewSettingsDetected event and are kept behind
 * a lock. The disablement monitor starts or stops the hub client. GetIntelligenceAuthToken makes
 * up to three signed GET attempts and rereads the settings before each one, so renewed settings
 * are used as soon as they arrive. It returns null when Deem is disabled, no HMAC is known yet,
 * every attempt fails or an exception is thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using EvteTo.Deem.Common.HubClient;

namespace EvteTo.Deem.Common.UemClient
{
	public class UemClient : IIntelligenceAuthTokenProvider
	{
		private readonly IHubClient hubClient;
		private readonly IHttpClientFactory httpClientFactory;
		private readonly IDeemDisablementMonitor disablementMonitor;
		private readonly ILogger<UemClient> logger;
		private readonly HmacAuthSigner hmacAuthSigner;
		private HubSettings currentHubSettings;
		private readonly object lockObject = new object();

		private const string ApiUrl = "{0}/deviceservices/devices/{1}/token?TokenType=Jwt&PackageId={2}";
		private const string PackageId = "com.lanvaren.telemetry";
		private const int MaxRetryNumber = 3;

		public UemClient(IHubClient hubClient, IHttpClientFactory httpClientFactory, IDeemDisablementMonitor monitor, ILogger<UemClient> logger)
		{
			this.hubClient = hubClient;
			this.disablementMonitor = monitor;
			this.logger = logger;
			this.httpClientFactory = httpClientFactory;
			hmacAuthSigner = new HmacAuthSigner();
			this.hubClient.NewSettingsDetected += OnNewHubSettings;

			monitor.DisablementStateChanged += OnDisablementStateChanged;
			if (!monitor.Disabled)
			{
				this.hubClient.Start();
			}
		}

		private void OnDisablementStateChanged(object sender, bool disabled)
		{
			if (disabled)
			{
				hubClient.Stop();
			}
			else
			{
				hubClient.Start();
			}
		}

		private HubSettings CurrentHubSettings
		{
			get
			{
				lock (this.lockObject)
				{
					return this.currentHubSettings;
				}
			}
			set
			{
				lock (this.lockObject)
				{
					this.currentHubSettings = value;
				}
			}
		}

		public async Task<IntelligenceAuthToken> GetIntelligenceAuthToken()
		{
			if (this.disablementMonitor.Disabled)
			{
				this.logger.LogWarning("Deem is disabled by installation plist.");
				return null;
			}

			var hubSettings = this.CurrentHubSettings;

			if (hubSettings == null || string.IsNullOrEmpty(hubSettings.HMAC))
			{
				this.logger.LogWarning("Hub settings not received yet");
				return null;
			}

			try
			{
				var retry = 0;
				while (retry < MaxRetryNumber)
				{
					hubSettings = this.CurrentHubSettings;

					var uemTargetUrl = string.Format("https://" + ApiUrl, hubSettings.BaseUrl, hubSettings.DeviceUdid, PackageId);
					this.logger.LogInformation("Trying to receive JWT token from device service: {UemTargetUrl}", uemTargetUrl);
					var httpClient = this.httpClientFactory.CreateClient("uemClient");

					var settings = new UemSettings()
					{
						TargetUrl = uemTargetUrl,
						HttpMethod = HttpMethod.Get,
						Hmac = hubSettings.HMAC,
						DeviceUuid = hubSettings.DeviceUuid,
						DeviceUdid = hubSettings.DeviceUdid,
						ContentType = "application/json",
						ContentEncoding = string.Empty,
						AccessToken = string.Empty,
						PackageId = PackageId
					};

					// A GET with an empty payload, so the signed string ends without a digest.
					var request = CreateRequestMessage(settings, Array.Empty<byte>());
					using (var httpResponse = await httpClient.SendAsync(request))
					{
						if (httpResponse.IsSuccessStatusCode)
						{
							this.logger.LogInformation("Successfully received JWT token from device service: {UemTargetUrl}", uemTargetUrl);
							var response = await httpResponse.Content.ReadAsStringAsync();
							return JsonConvert.DeserializeObject<IntelligenceAuthToken>(response);
						}
						else
						{
							await HandleHttpErrorResponse(httpResponse, retry);
						}

						// The delay grows with each failed attempt: 2000, 4000 and 6000 ms. It
						// also runs after the last attempt, so three failures wait 12 s in total
						// before null is returned.
						retry++;
						await Task.Delay(retry * 2000);
					}
				}

				this.logger.LogError("Could not receive JWT from UEM device server. Tried {Retry} times", retry);

				return null;
			}
			catch (Exception ex)
			{
				this.logger.LogError("Error receiving JWT from device service: {ErrorStr}", ex.Message);
				return null;
			}
		}

		private void OnNewHubSettings(object sender, HubSettings e)
		{
			this.CurrentHubSettings = e;
		}

		private HttpRequestMessage CreateRequestMessage(UemSettings settings, byte[] payload)
		{
			// A GET still carries a ByteArrayContent because SignRequest writes into
			// request.Content.Headers and reads content headers for the signed string.
			var request = new HttpRequestMessage(settings.HttpMethod, settings.TargetUrl) { Content = new ByteArrayContent(payload) };

			// This UTC time is used both in the Date header and in the signed string.
			var serverDateTime = DateTime.UtcNow;
			this.hmacAuthSigner.SignRequest(request, settings, payload, serverDateTime);

			return request;
		}

		private async Task HandleHttpErrorResponse(HttpResponseMessage httpResponse, int retry)
		{
			// Only 403 responses are examined further; other failures are logged and the loop
			// retries with unchanged settings.
			if (httpResponse.StatusCode != HttpStatusCode.Forbidden)
			{
				this.logger.LogError("Error calling the device service api '{StatusCode}' : '{ReasonPhrase}'", httpResponse.StatusCode, httpResponse.ReasonPhrase);
				return;
			}

			if (!httpResponse.Headers.TryGetValues("x-aw-status", out var statusValues))
			{
				this.logger.LogError("Device service api rejected. Missing 'x-aw-status' header");
				return;
			}

			if (!httpResponse.Headers.TryGetValues("x-aw-error-message", out var errorStrValues))
			{
				this.logger.LogError("Device service api rejected. Missing 'x-aw-error-message' header");
				return;
			}

			this.logger.LogWarning("Device service api rejected. AW Status: {Status} AW Error Message: {ErrorStr}", statusValues.FirstOrDefault(), errorStrValues.FirstOrDefault());

			// For a first x-aw-status value of 1001, the refresh request is awaited before the
			// delay. The next attempt then rereads CurrentHubSettings at the top of the loop.
			if (statusValues.FirstOrDefault() == "1001")
			{
				this.logger.LogWarning("HMAC expired. Requesting HMAC renewal from Hub. Retrying ({Retry})...", retry);
				await this.hubClient.RequestRefreshSettingsAsync();
			}
		}
	}
}
