/*
 * Keeps the current remote Deem config in memory. The config is first loaded from a JSON cache
 * file and then refreshed by a periodic timer. The constructor loads the cache and subscribes to
 * the disablement monitor. It starts the timer unless Deem is disabled, and later monitor events
 * stop or restart it. Each tick passes through ShouldRefreshConfig. CheckForChanges then fetches a
 * config, adopts its refresh interval and, when the config differs, stores it, raises
 * DeemRemoteConfigChanged and rewrites the cache file. The config and the timer's start and stop
 * share one lock object.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.Common
{
    public class DeemRemoteConfigWatcher : IDeemRemoteConfigWatcher, IDisposable
    {
        private const string DeemRemoteConfigFileName = "deemRemoteConfig.json";
        private readonly IDeemRemoteConfigProvider deemRemoteConfigProvider;
        private readonly IDeemDisablementMonitor monitor;
        private readonly ILogger<DeemRemoteConfigWatcher> logger;
        private readonly NativeCacheOptions _cacheOptions;
        private DeemRemoteConfig currentDeemRemoteConfig;
        /// <summary>
        /// Seconds that must pass between fetches. Start sets 300, and each non-null fetched config
        /// replaces it with its RefreshIntervalSeconds. It only gates ticks in ShouldRefreshConfig
        /// and never changes the timer period.
        /// </summary>
        private double configCheckInterval;
        /// <summary>
        /// Unix time in milliseconds at which the last fetch began.
        /// </summary>
        private long lastConfigCheckTimestamp;
        private Timer configCheckTimer;
        private readonly object syncObj = new object();

        public DeemRemoteConfigWatcher(
            IDeemRemoteConfigProvider deemRemoteConfigProvider,
            IOptions<NativeCacheOptions> cacheOptions,
            IDeemDisablementMonitor monitor,
            ILogger<DeemRemoteConfigWatcher> logger)
        {
            this.deemRemoteConfigProvider = deemRemoteConfigProvider;
            this.monitor = monitor;
            this.logger = logger;
            _cacheOptions = cacheOptions.Value;

            // The cache is loaded before anything can start the timer. The property therefore
            // already holds the cached config, or the default when the file is missing or
            // unreadable, before the first fetch.
            CurrentDeemRemoteConfig = LoadCachedDeemConfig();

            // The handler is attached before Disabled is read, so a state change after
            // construction starts or stops the timer.
            monitor.DisablementStateChanged += OnDisablementStateChange;
            if (!monitor.Disabled)
            {
                Start();
            }
        }

        public DeemRemoteConfig CurrentDeemRemoteConfig
        {
            get
            {
                lock (syncObj)
                {
                    return currentDeemRemoteConfig;
                }
            }
            set
            {
                lock (syncObj)
                {
                    currentDeemRemoteConfig = value;
                }
            }
        }

        public event EventHandler<DeemRemoteConfig> DeemRemoteConfigChanged;

        public Timer ConfigCheckTimer
        {
            get
            {
                return configCheckTimer;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The monitor's handler is removed and the timer is stopped before it is disposed, so no
        /// new callback is scheduled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            monitor.DisablementStateChanged -= OnDisablementStateChange;
            configCheckTimer?.Change(Timeout.Infinite, 0);
            configCheckTimer?.Dispose();
            configCheckTimer = null;
        }

        private void Start()
        {
            lock (syncObj)
            {
                // An existing timer means the watcher is already running, so a repeated enable
                // event does not create a second timer.
                if (configCheckTimer != null)
                {
                    logger.LogDebug("Remote config watcher is watching.");
                    return;
                }

                configCheckInterval = TimeSpan.FromMinutes(5).TotalSeconds;
                // Backdating by one full interval lets the first tick pass ShouldRefreshConfig. At
                // the 10 s tick about 310000 ms have elapsed, which is at least the 300000 ms
                // required.
                lastConfigCheckTimestamp = DateTimeOffset.UtcNow.AddSeconds(-configCheckInterval).ToUnixTimeMilliseconds();
                // This constructor leaves the timer unscheduled; the Change call below arms it.
                configCheckTimer = new Timer(OnTimer);

                var checkDueTime = (long)TimeSpan.FromSeconds(10).TotalMilliseconds; // first check after 10 second.
                var checkInterval = (long)TimeSpan.FromSeconds(300).TotalMilliseconds; // hear we use a default value, we will check deemRemoteConfig.json after 300 second.
                configCheckTimer?.Change(checkDueTime, checkInterval);
                logger.LogDebug("The config check timer set due time: {checkDueTimeMs}", checkDueTime);
            }
        }

        private void Stop()
        {
            lock (syncObj)
            {
                configCheckTimer?.Change(Timeout.Infinite, 0);
                configCheckTimer?.Dispose();
                // Clearing the field lets a later Start create a fresh timer instead of returning
                // early.
                configCheckTimer = null;
            }
        }

        private void OnDisablementStateChange(object sender, bool disabled)
        {
            if (disabled)
            {
                Stop();
            }
            else
            {
                Start();
            }
        }

        private bool ShouldRefreshConfig()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var msSinceLastCheck = now - lastConfigCheckTimestamp;
            var configCheckIntervalMs = (long)TimeSpan.FromSeconds(configCheckInterval).TotalMilliseconds;
            // Example: after a fetch sets the interval to 600 s, the tick 300 s later sees 300000
            // < 600000 ms and skips, and the following tick fetches. An interval under 300 s
            // cannot make fetches more frequent than the timer period.
            return msSinceLastCheck >= configCheckIntervalMs;
        }

        private void OnTimer(object state)
        {
            if (!ShouldRefreshConfig())
            {
                return;
            }

            CheckForChanges();
        }

        private async Task CheckForChanges()
        {
            // The timestamp is taken before the fetch, so a failed or null fetch also waits a full
            // interval before the next try.
            lastConfigCheckTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            logger.LogInformation("Checking for new remote config changes...");
            try
            {
                var receivedRemoteConfig = await deemRemoteConfigProvider.GetConfig();
                if (receivedRemoteConfig == null)
                {
                    logger.LogInformation("get remote deem config failed");
                    return;
                }

                configCheckInterval = receivedRemoteConfig.DeemAgentGlobalConfig.RefreshIntervalSeconds;

                if (!receivedRemoteConfig.Equals(CurrentDeemRemoteConfig))
                {
                    logger.LogInformation("Remote config has changed: {newLine:l}{remoteConfig:l}", Environment.NewLine, receivedRemoteConfig);
                    // The property is set before the event is raised, so handlers reading
                    // CurrentDeemRemoteConfig see the new value. The cache is written after the
                    // handlers return. A handler exception is caught below and skips that write.
                    CurrentDeemRemoteConfig = receivedRemoteConfig;
                    DeemRemoteConfigChanged?.Invoke(this, receivedRemoteConfig);
                    WriteDeemConfig();
                }
                else
                {
                    logger.LogInformation("No change in the Remote config: {newLine:l}{remoteConfig:l}", Environment.NewLine, receivedRemoteConfig);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error reading/applying new Deem remote config.");
                logger.LogDebug(ex, "Error Message: ");
            }
        }

        private DeemRemoteConfig LoadCachedDeemConfig()
        {
            logger.LogInformation("... Loading: {name:l}", DeemRemoteConfigFileName);

            try
            {
                var name = Path.Join(this._cacheOptions.Path, DeemRemoteConfigFileName);
                // A missing file, a null deserialization result or any read or parse exception all
                // yield DeemRemoteConfig.Default.
                if (!File.Exists(name))
                {
                    return DeemRemoteConfig.Default;
                }

                var config = JsonConvert.DeserializeObject<DeemRemoteConfig>(File.ReadAllText(name));
                if (config == null)
                {
                    return DeemRemoteConfig.Default;
                }

                logger.LogInformation("Loading cached config: {config:l}", config);

                return config;
            }
            catch (Exception)
            {
                logger.LogError("Error reading cached Deem remote config.");
                return DeemRemoteConfig.Default;
            }
        }

        private void WriteDeemConfig()
        {
            logger.LogInformation("... Saving: {name:l}", DeemRemoteConfigFileName);

            try
            {
                var name = Path.Join(this._cacheOptions.Path, DeemRemoteConfigFileName);
                // A missing directory is created; otherwise an existing cache file is deleted
                // before the new one is written.
                if (!Directory.Exists(this._cacheOptions.Path))
                {
                    Directory.CreateDirectory(this._cacheOptions.Path);
                }
                else if (File.Exists(name))
                {
                    File.Delete(name);
                }

                File.WriteAllText(name, JsonConvert.SerializeObject(CurrentDeemRemoteConfig));
            }
            catch (Exception)
            {
                // Write errors are only logged. The in-memory config stays updated, and the next
                // change writes the file again.
                logger.LogError("Error writing cached Deem remote config.");
            }
        }
    }
}
