/*
 * Keeps the agent's DEEM on/off state and loads its bundled configuration. The enabled state is
 * true only when the remote config flag is on, the hub settings ask for harvesting and the
 * installation is not disabled. It is recomputed at construction and whenever any of those three
 * sources raises its change event. Each flip is persisted as a millisecond timestamp file under
 * the native cache path and announced through DeemStatusChanged. StartAsync reads three embedded
 * resources in parallel into ExtensionConfig, OsQueryConfig and DeemConfig, and StopAsync clears
 * them again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.MacOS
{
    [ExcludeFromCodeCoverage]
    public class DeemConfigProvider : IDeemConfigProvider
    {
        /// <summary>
        /// Names passed to GetManifestResourceStream; a name that matches no embedded resource
        /// makes the matching load, and so StartAsync, throw.
        /// </summary>
        private const string ExtensionConfigResourceName = "EvteTo.Deem.MacOS.Configs.extension.json";
        private const string OsQueryConfigResourceName = "EvteTo.Deem.MacOS.Configs.osquery.conf";
        private const string DeemConfigResourceName = "EvteTo.Deem.MacOS.Configs.deem.json";
        /// <summary>
        /// File inside NativeCacheOptions.Path holding the enable time as decimal milliseconds
        /// since the Unix epoch, or 0 after a disable.
        /// </summary>
        private const string DeemEnabledTimestampFileName = "deemEnabledTimestamp";
        private readonly IHubClient _hubClient;
        private readonly IDeemRemoteConfigWatcher _remoteConfigWatcher;
        private readonly IDeemDisablementMonitor _disablementMonitor;
        private readonly ILogger<DeemConfigProvider> logger;
        private readonly NativeCacheOptions _cacheOptions;
        private readonly IntelligenceOptions _intelligenceOptions;
        /// <summary>
        /// Guards _deemEnabled together with the timestamp update and file write, so concurrent
        /// event callbacks cannot interleave one flip with another's write.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Starts false. During construction no handler can have subscribed yet, so an initial
        /// evaluation that yields true flips this flag without notifying anyone.
        /// </summary>
        private bool _deemEnabled;

        public DeemConfigProvider(IOptions<NativeCacheOptions> cacheOptions, IOptions<IntelligenceOptions> intelligenceOptions,
            IHubClient hubClient,
            IDeemRemoteConfigWatcher remoteConfigWatcher,
            IDeemDisablementMonitor disablementMonitor,
            ILogger<DeemConfigProvider> logger)
        {
            // An empty config keeps the property non-null until StartAsync replaces it with the
            // bundled resource.
            DeemConfig = new DeemConfig();
            _hubClient = hubClient;
            _remoteConfigWatcher = remoteConfigWatcher;
            _disablementMonitor = disablementMonitor;
            this.logger = logger;
            _cacheOptions = cacheOptions.Value;
            _intelligenceOptions = intelligenceOptions.Value;

            // The timestamp is read before the first UpdateEnabledState so that a restart while
            // enabled keeps the earlier value instead of stamping a new one.
            LoadDeemEnabledTimestamp();

            // Any of the three sources changing re-evaluates the combined state; the DeemEnabled
            // setter raises DeemStatusChanged only when the value actually flips.
            _hubClient.NewSettingsDetected += (sender, settings) => { UpdateEnabledState(); };
            _remoteConfigWatcher.DeemRemoteConfigChanged += (sender, config) => { UpdateEnabledState(); };
            _disablementMonitor.DisablementStateChanged += (sender, disabled) => { UpdateEnabledState(); };

            // Runs once at construction so the state reflects current settings even if no change
            // event ever fires.
            UpdateEnabledState();
        }

        /// <summary>
        /// Handlers run synchronously on the thread that assigned DeemEnabled, usually the one
        /// delivering a hub, remote-config or disablement event; the bool argument is the new
        /// state.
        /// </summary>
        public event EventHandler<bool>? DeemStatusChanged;

        public string Name => "DeemConfigProvider";

        /// <summary>
        /// Replaced wholesale by LoadDeemConfig, and left null if the resource deserializes to
        /// null.
        /// </summary>
        public DeemConfig DeemConfig { get; set; }

        public ExtensionConfig? ExtensionConfig { get; set; }

        /// <summary>
        /// Raw osquery config text as read from the resource; null before StartAsync completes and
        /// after StopAsync.
        /// </summary>
        public string? OsQueryConfig { get; set; }

        public bool DeemEnabled
        {
            get
            {
                // Read under the same lock the setter uses, so a reader waits for any flip and its
                // timestamp write in progress.
                lock (lockObject)
                {
                    return _deemEnabled;
                }
            }

            set
            {
                bool changed = false;
                lock (lockObject)
                {
                    if (value != _deemEnabled)
                    {
                        _deemEnabled = value;
                        changed = true;
                        // Only the first enable sets a timestamp; a non-zero value loaded from
                        // disk is kept, so repeated enables never move it forward.
                        if (_deemEnabled && DeemEnabledTimestamp == 0)
                        {
                            // Milliseconds since the Unix epoch, for example 1700000000123.
                            DeemEnabledTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            WriteDeemEnabledTimestamp();
                        }
                        else if (!_deemEnabled)
                        {
                            // Persisting 0 on disable means the next enable stamps a fresh time
                            // instead of reusing the old one.
                            DeemEnabledTimestamp = 0;
                            WriteDeemEnabledTimestamp();
                        }
                    }
                }

                // The event is raised after the lock is released, so slow handlers never hold up
                // other threads reading or setting the flag.
                if (changed)
                {
                    DeemStatusChanged?.Invoke(this, value);
                }
            }
        }
        /// <summary>
        /// The setter is public: a non-zero value assigned here also keeps the next enable from
        /// stamping, because the DeemEnabled setter stamps only when this is 0.
        /// </summary>
        public long DeemEnabledTimestamp { get; set; }

        /// <summary>
        /// Does no work; the resources are embedded in the assembly, and the enabled state follows
        /// change events instead.
        /// </summary>
        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Loading DEEM OsQuery extension configuration.");
            // Resources are looked up in this provider's own assembly, not in the entry assembly.
            var assembly = typeof(DeemConfigProvider).Assembly;
            // The three resources load concurrently; a failure in any one is logged and rethrown,
            // so StartAsync faults.
            await Task.WhenAll(LoadExtensionConfig(assembly),
                LoadOsQueryConfig(assembly),
                LoadDeemConfig(assembly));
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // After stopping, DeemConfig is null even though the property type is not nullable;
            // callers must not read it after StopAsync.
            DeemConfig = null;
            ExtensionConfig = null;
            OsQueryConfig = null;
            await Task.CompletedTask;
        }

        private async Task LoadExtensionConfig(Assembly assembly)
        {
            logger.LogInformation($"... Loading: {ExtensionConfigResourceName}");
            try
            {
                Stream? resource = assembly.GetManifestResourceStream(ExtensionConfigResourceName);
                // A missing resource yields a null stream, and the StreamReader constructor then
                // throws, which ends up in the catch below.
                using var reader = new StreamReader(resource, System.Text.Encoding.UTF8);
                // DeserializeObject returns null for a JSON null, which leaves ExtensionConfig
                // null without any log, unlike LoadDeemConfig.
                ExtensionConfig = JsonConvert.DeserializeObject<ExtensionConfig>(await reader.ReadToEndAsync());
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Error loading loading: {name}", ExtensionConfigResourceName);
                throw;
            }
        }

        private async Task LoadOsQueryConfig(Assembly assembly)
        {
            logger.LogInformation($"... Loading: {OsQueryConfigResourceName}");
            try
            {
                Stream? resource = assembly.GetManifestResourceStream(OsQueryConfigResourceName);
                using var reader = new StreamReader(resource, System.Text.Encoding.UTF8);
                // Kept as unparsed text; nothing here checks its format.
                OsQueryConfig = await reader.ReadToEndAsync();
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Error loading loading: {name}", OsQueryConfigResourceName);
                throw;
            }
        }

        private async Task LoadDeemConfig(Assembly assembly)
        {
            logger.LogInformation($"... Loading: {DeemConfigResourceName}");
            try
            {
                Stream? resource = assembly.GetManifestResourceStream(DeemConfigResourceName);
                using var reader = new StreamReader(resource, System.Text.Encoding.UTF8);
                DeemConfig = JsonConvert.DeserializeObject<DeemConfig>(await reader.ReadToEndAsync());
                // The bundled file's send frequencies are always overridden by IntelligenceOptions
                // values.
                if (DeemConfig != null)
                {
                    DeemConfig.SendFrequencyInSeconds = _intelligenceOptions.SendFrequencyInSeconds;
                    DeemConfig.FastSendFrequencyInSeconds = _intelligenceOptions.FastSendFrequencyInSeconds;
                }
                else
                {
                    // StartAsync still completes successfully in this case, with DeemConfig left
                    // null.
                    logger.LogError("Cannot load deem configuration.");
                }
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Error loading loading: {name}", DeemConfigResourceName);
                throw;
            }
        }

        private void LoadDeemEnabledTimestamp()
        {
            logger.LogInformation($"... Loading: {DeemEnabledTimestampFileName}");
            // Path.Join only concatenates, so a relative cache path resolves against the process
            // working directory.
            string tsPath = Path.Join(_cacheOptions.Path, DeemEnabledTimestampFileName);
            // A missing or unparsable file leaves the timestamp at zero, which the setter treats
            // as never enabled.
            DeemEnabledTimestamp = 0;
            if (File.Exists(tsPath))
            {
                // long.TryParse with default styles accepts surrounding whitespace such as a
                // trailing newline.
                if (long.TryParse(File.ReadAllText(tsPath), out long ts))
                {
                    DeemEnabledTimestamp = ts;
                }
            }
        }

        private void WriteDeemEnabledTimestamp()
        {
            logger.LogInformation($"... Writing: {DeemEnabledTimestampFileName}");
            string tsPath = Path.Join(_cacheOptions.Path, DeemEnabledTimestampFileName);
            // A new directory has no file to delete; otherwise any old file is removed before
            // writing.
            if (!Directory.Exists(_cacheOptions.Path))
            {
                Directory.CreateDirectory(_cacheOptions.Path);
            }
            else if (File.Exists(tsPath))
            {
                File.Delete(tsPath);
            }
            // Written as plain decimal text, the same format LoadDeemEnabledTimestamp parses back
            // on the next start.
            File.WriteAllText(tsPath, DeemEnabledTimestamp.ToString());
        }

        private void UpdateEnabledState()
        {
            bool remoteDeemEnabled = _remoteConfigWatcher.CurrentDeemRemoteConfig.DeemEnabled;
            bool shouldHarvestData = false;
            // Until the hub has delivered settings, harvesting counts as off, so DEEM stays
            // disabled.
            if (_hubClient.CurrentHubSettings != null)
            {
                shouldHarvestData = _hubClient.CurrentHubSettings.ShouldHarvestData;
            }
            bool disabled = _disablementMonitor.Disabled;
            logger.LogInformation("Installation disabled: {installDisabled}, Remote Deem enabled: {remoteEnabled}, ShouldHarverstData: {shouldHarvestData}",
                disabled, remoteDeemEnabled, shouldHarvestData);
            // All three must agree: for example, remote enabled and harvesting but installation
            // disabled gives true && true && !true = false.
            DeemEnabled = (remoteDeemEnabled && shouldHarvestData && !disabled);
        }
    }
}
