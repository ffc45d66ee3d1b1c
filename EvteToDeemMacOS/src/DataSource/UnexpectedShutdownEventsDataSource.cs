using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.Utils;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Reports a boot that followed no clean shutdown. It has no native hook: on start while enabled
/// and on each enable, the boot time read through sysctl is compared with the boot seen before,
/// kept in a cache file, and with the last clean shutdown.
/// </summary>
public class UnexpectedShutdownEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_unexpected_shutdown";

    private const string ActionName = "snapshot";

    private const string BootTimeKey = "kern.boottime";

    private const string BootReasonKey = "kern.bootreason";

    private readonly string _lastBootTimeCache = "unexpectedShutdownBootTimeCache";

    private readonly IDeviceEventsTimeLog _deviceEventsTimeLog;

    private readonly ISysctl _sysctl;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly NativeCacheOptions _cacheOptions;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// Serializes the check, which can run from StartAsync and from the status-changed event at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// .ctor
    /// </summary>
    public UnexpectedShutdownEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        IDeviceEventsTimeLog deviceEventsTimeLog,
        ISysctl sysctl,
        IEventRouter eventRouter,
        IOptions<NativeCacheOptions> cacheOptions,
        ILogger<IDataSource> logger)
    {
        _deemConfigProvider = deemConfigProvider;
        _deviceEventsTimeLog = deviceEventsTimeLog;
        _sysctl = sysctl;
        _eventRouter = eventRouter;
        _cacheOptions = cacheOptions.Value;
        _logger = logger;

        _deemConfigProvider.DeemStatusChanged += async (sender, enabled) =>
        {
            if (enabled) await CheckForUnexpectedShutdown();
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_unexpected_shutdown_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_deemConfigProvider.DeemEnabled)
        {
            await CheckForUnexpectedShutdown();
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// A new boot is unexpected when no clean shutdown was logged after the boot seen before. The
    /// first boot ever seen has nothing to compare with and is only remembered.
    /// </summary>
    private async Task CheckForUnexpectedShutdown()
    {
        await _semaphore.WaitAsync();
        try
        {
            if (!_sysctl.TryGetTimestampValue(BootTimeKey, out var bootTime))
            {
                _logger.LogWarning("Failed to get boot timestamp");
                return;
            }

            var lastBootTime = ReadLastBootTime();
            if (lastBootTime == bootTime)
            {
                _logger.LogDebug("Ignore this boot because it has already been checked.");
                return;
            }

            WriteLastBootTime(bootTime);
            if (lastBootTime == 0)
            {
                return;
            }

            if (_deviceEventsTimeLog.GetShutdownTime(out var shutdownTime) && (long)shutdownTime >= lastBootTime)
            {
                _logger.LogDebug("The machine was shut down cleanly before this boot.");
                return;
            }

            _sysctl.TryGetStringValue(BootReasonKey, out var reason);
            var unexpectedShutdownEvent = UnexpectedShutdownEvent.CreateEvent(bootTime, reason);
            _logger.LogInformation("New Unexpected Shutdown event: {unexpectedShutdownEvent}", unexpectedShutdownEvent);
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, unexpectedShutdownEvent))
            {
                _logger.LogInformation("Failed to route log macos_unexpected_shutdown to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Unexpected Shutdown Event");
            _logger.LogDebug(e, "Error Message: ");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private long ReadLastBootTime()
    {
        var path = Path.Join(_cacheOptions.Path, _lastBootTimeCache);
        return File.Exists(path) && long.TryParse(File.ReadAllText(path), out var parsed) ? parsed : 0;
    }

    private void WriteLastBootTime(long bootTime)
    {
        Directory.CreateDirectory(_cacheOptions.Path);
        File.WriteAllText(Path.Join(_cacheOptions.Path, _lastBootTimeCache), bootTime.ToString());
    }
}
