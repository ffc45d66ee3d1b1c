/*
 * Obtains hub settings and tells subscribers when they change. If preconfigured settings carry a
 * non-empty HMAC, they are used and cached. Otherwise settings cached on disk by an earlier run
 * serve as the starting point, and Start launches a background loop that reads setup messages from
 * the hub transport. In preconfigured mode the loop re-announces the fixed settings every ten
 * minutes. Otherwise each valid message replaces CurrentHubSettings, is written to the cache and
 * raises NewSettingsDetected. syncObj guards isRunning, the current settings and the start and
 * stop transitions. Stop cancels the loop, closes the transport and then waits for the loop to
 * finish.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.MacOS.HubClient
{
    public class HubClient : IHubClient
    {
        private const string TelemetryPermissionSettingsFileName = "telemetrySettings.json";
        private readonly string cachePath;

        private readonly object syncObj = new();
        private readonly ILogger<HubClient> logger;
        /// <summary>
        /// Non-null only when the injected options contained an HMAC. This field switches the
        /// listener, the refresh request and the receive path into fixed-settings mode.
        /// </summary>
        private readonly HubSettings? preConfiguredHubSettings;

        private IHubTransport? hubTransport;
        private CancellationTokenSource? cancellationTokenSource;
        private Task? listener;
        private HubSettings? currentHubSettings;
        /// <summary>
        /// Set under syncObj by Start and Stop. The listener re-reads it after each receive so that
        /// it discards settings that arrive after a stop.
        /// </summary>
        private bool isRunning;

        public HubClient(
            IHubTransport? hubTransport,
            ILogger<HubClient> logger,
            IOptions<NativeCacheOptions> cacheOptions,
            IOptions<HubSettings>? preConfiguredHubSettings = null)
        {
            this.hubTransport = hubTransport;
            this.logger = logger;
            this.cachePath = cacheOptions.Value.Path;

            var hubSettings = preConfiguredHubSettings?.Value;
            // A missing or empty HMAC means the injected options are ignored entirely, and the
            // on-disk cache is used instead.
            if (!string.IsNullOrEmpty(hubSettings?.HMAC))
            {
                this.preConfiguredHubSettings = preConfiguredHubSettings?.Value;
                CurrentHubSettings = preConfiguredHubSettings?.Value;
                // Must follow the assignment to CurrentHubSettings, because the writer reads the
                // current settings to decide what to persist.
                WriteTelemetryPermissionSettings();
            }
            else
            {
                // When the cache file is missing or unreadable this returns null, and
                // CurrentHubSettings stays null until the hub sends settings.
                var cachedHubSettings = LoadTelemetryPermissionSettings();

                if (cachedHubSettings is not null)
                {
                    CurrentHubSettings = cachedHubSettings;
                }
            }
        }

        ~HubClient()
        {
            Dispose(false);
        }

        public event EventHandler<HubSettings>? NewSettingsDetected;

        public HubSettings? CurrentHubSettings
        {
            get
            {
                lock (this.syncObj)
                {
                    return this.currentHubSettings;
                }
            }

            set
            {
                lock (this.syncObj)
                {
                    this.currentHubSettings = value;
                }
            }
        }

        public void Start()
        {
            lock (this.syncObj)
            {
                if (this.isRunning)
                {
                    this.logger.LogDebug("The hub client is running.");
                    return;
                }

                // A fresh token source is made on each start, so a client that was stopped can be
                // started again.
                this.cancellationTokenSource = new CancellationTokenSource();
                this.isRunning = true;
            }

            // Called outside the lock, because it only schedules the loop on the thread pool and
            // returns.
            this.ListenForHubMessages(this.cancellationTokenSource.Token);
        }

        public void Stop()
        {
            lock (this.syncObj)
            {
                if (!this.isRunning)
                {
                    this.logger.LogDebug("The hub client is not running.");
                    return;
                }

                // Cancelling ends any delay or receive that observes the token. Closing the
                // connection also drops the socket that a pending read is using.
                this.cancellationTokenSource?.Cancel();
                this.hubTransport?.CloseConnection();
                this.isRunning = false;
            }

            // The listening loop ends at the cancellation, so none of its lines follow the stop.
            Task.WaitAny(this.listener!);
        }

        public async Task<bool> RequestRefreshSettingsAsync()
        {
            lock (this.syncObj)
            {
                if (!this.isRunning)
                {
                    return false;
                }
            }

            // Fixed settings never change, so there is nothing to ask the hub for, and this counts
            // as success.
            if (this.preConfiguredHubSettings is not null)
            {
                return true;
            }

            try
            {
                this.logger.LogInformation("Sending refresh settings request to hub ...");
                // Sends a serialized HmacFailureRequest to ask the hub to send its settings again.
                // The answer arrives later through the listener loop, not through this method.
                HmacFailureRequest hmacFailureRequest = new ();
                var requestPayload = hmacFailureRequest.ToByteArray();

                var sendSuccess = await this.hubTransport!.SendAsync(requestPayload, CancellationToken.None);
                if (!sendSuccess)
                {
                    this.logger.LogError("Failed to send request to hub.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError("Workspace ONE agent communication error.");
                this.logger.LogDebug(ex, "Error Message: ");
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // From the finalizer the managed objects may already be finalized: leave them alone.
            if (!disposing)
            {
                return;
            }

            // Stop returns at once if the client is not running. Otherwise it waits for the
            // listener before the transport and the token source are disposed.
            this.Stop();

            this.hubTransport?.Dispose();
            this.hubTransport = null;

            this.cancellationTokenSource?.Dispose();
            this.cancellationTokenSource = null;
        }

        private void ListenForHubMessages(CancellationToken cancellationToken)
        {
            this.listener = Task.Run(async () =>
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (this.preConfiguredHubSettings is not null)
                        {
                            this.NewSettingsDetected?.Invoke(this, this.preConfiguredHubSettings);
                            // Waits 600000 ms, which is ten minutes, between announcements.
                            // Cancellation throws from this delay outside the try, and that ends
                            // the task.
                            await Task.Delay(600000, cancellationToken);
                            continue;
                        }

                        try
                        {
                            this.logger.LogInformation("Waiting for hub messages ...");

                            var telemetryPermissionSettings = await this.TryReceiveSettings(cancellationToken);
                            var serviceRunning = false;

                            // The receive may finish after Stop has run. Re-checking isRunning
                            // here keeps a late message from being stored or announced.
                            lock (this.syncObj)
                            {
                                serviceRunning = this.isRunning;
                            }

                            if (telemetryPermissionSettings is not null && serviceRunning)
                            {
                                this.CurrentHubSettings = telemetryPermissionSettings;

                                // Only DeviceOwnership is persisted, so a later start without
                                // preconfigured settings restores just that field.
                                this.WriteTelemetryPermissionSettings();

                                this.NewSettingsDetected?.Invoke(this, telemetryPermissionSettings);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logger.LogError("Workspace ONE agent communication error");
                            this.logger.LogDebug(ex, "Error Message: ");
                        }
                    }
                },
                cancellationToken);
        }

        private async Task<HubSettings?> TryReceiveSettings(CancellationToken cancellationToken)
        {
            if (this.preConfiguredHubSettings is not null)
            {
                return this.preConfiguredHubSettings;
            }
            else
            {
                var (success, messageType, payload) = await this.hubTransport!.ReceiveAsync(cancellationToken);

                if (success)
                {
                    // Any message type other than WFSetUpMessage is rejected. The payload has
                    // already been read in full, so the stream stays aligned for the next message.
                    if (messageType != (int)MessageType.WFSetUpMessage)
                    {
                        this.logger.LogError("Invalid message type received from hub: {MessageType}", messageType);
                        return null;
                    }

                    try
                    {
                        var settings = JsonConvert.DeserializeObject<HubSettings>(payload);

                        if (settings is null)
                        {
                            this.logger.LogError("Invalid Hub settings format received: {Payload}", payload);
                            return null;
                        }

                        // Logs the redacted description rather than the raw payload.
                        this.logger.LogInformation("Hub settings received: {Settings}", settings.RedactedDescription());

                        return settings;
                    }
                    catch (JsonException)
                    {
                        // Logs only the length of a malformed payload, not its content.
                        this.logger.LogError("Invalid hub setting format, payload length: {PayloadLength}", payload?.Length ?? 0);
                    }
                }
                else
                {
                    this.logger.LogError("Failed to get the configuration from hub");
                }

                return null;
            }
        }

        private HubSettings? LoadTelemetryPermissionSettings()
        {
            this.logger.LogInformation("... Loading: {name:l}", TelemetryPermissionSettingsFileName);

            try
            {
                var settingsPath = Path.Join(this.cachePath, TelemetryPermissionSettingsFileName);

                // A missing file is the normal first-run case, so it returns null without logging
                // an error.
                if (!File.Exists(settingsPath))
                {
                    return null;
                }

                var settingsContent = File.ReadAllText(settingsPath);
                var settings = JsonConvert.DeserializeObject<HubSettings>(settingsContent);

                // Unlike the receive path, this logs the full cached file text.
                this.logger.LogInformation("Loading cached hub settings: {settings}", settingsContent);

                return settings;
            }
            catch (Exception)
            {
                this.logger.LogError("Error reading cached Hub settings.");

                return null;
            }
        }

        private void WriteTelemetryPermissionSettings()
        {
            this.logger.LogInformation("... Saving: {name:l}", TelemetryPermissionSettingsFileName);

            try
            {
                string settingsPath = Path.Join(this.cachePath, TelemetryPermissionSettingsFileName);

                // The directory is created when it is missing. Otherwise an existing cache file is
                // deleted, so the write below always creates a fresh file.
                if (!Directory.Exists(this.cachePath))
                {
                    Directory.CreateDirectory(this.cachePath);
                }
                else
                {
                    if (File.Exists(settingsPath))
                    {
                        File.Delete(settingsPath);
                    }
                }

                // Copies only DeviceOwnership into a new HubSettings, which keeps the other fields
                // of the current settings off the disk.
                var hubSettings = new HubSettings { DeviceOwnership = this.currentHubSettings!.DeviceOwnership };
                File.WriteAllText(settingsPath, JsonConvert.SerializeObject(hubSettings));

                this.logger.LogInformation("Cached Hub settings: {config:l}", hubSettings);
            }
            catch (Exception)
            {
                this.logger.LogError("Error writing cached Hub settings.");
            }
        }
    }
}
