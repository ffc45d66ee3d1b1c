/*
 * Hosted service that brings the macOS agent up and down in a fixed order. On start it runs the
 * config provider and native log collector, writes the mixed-mode config, then starts the data
 * sources, then the data target, and finally enters the native main loop. On stop it leaves the
 * loop first, then shuts down the target, the sources and the other services in reverse order.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.MacOS.NativeWrappers;
using EvteTo.Deem.MacOS.Utils;

namespace EvteTo.Deem.MacOS;

/// <summary>
/// Starts the agent's modules in order, ending with the native run loop, and stops them in reverse;
/// the hub client, which the device-services client starts first, is stopped last.
/// </summary>
public class DeemAgentService : IHostedService
{
    private readonly IDeemConfigProvider _deemConfigProvider;
    private readonly ILibMacOSNativeLogsCollector _logsCollector;
    private readonly IMixedModeController _mixedModeController;
    private readonly IEnumerable<IDataSource> _dataSources;
    private readonly IDataTarget _dataTarget;
    private readonly INativeMainLoopApi _nativeMainLoopApi;
    private readonly IVersionUtils _versionUtils;
    private readonly IHubClient _hubClient;
    private readonly ILogger<DeemAgentService> _logger;

    public DeemAgentService(
        IDeemConfigProvider deemConfigProvider,
        ILibMacOSNativeLogsCollector logsCollector,
        IMixedModeController mixedModeController,
        IEnumerable<IDataSource> dataSources,
        IDataTarget dataTarget,
        INativeMainLoopApi nativeMainLoopApi,
        IVersionUtils versionUtils,
        IHubClient hubClient,
        ILogger<DeemAgentService> logger)
    {
        _deemConfigProvider = deemConfigProvider;
        _logsCollector = logsCollector;
        _mixedModeController = mixedModeController;
        _dataSources = dataSources;
        _dataTarget = dataTarget;
        _nativeMainLoopApi = nativeMainLoopApi;
        _versionUtils = versionUtils;
        _hubClient = hubClient;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deem agent starting: {versionInfo}", _versionUtils.GetFormattedVersionInfo());
        // Started before any data source subscribes, since the sources' handlers read DeemEnabled
        // on every event.
        await _deemConfigProvider.StartAsync(cancellationToken);
        await _logsCollector.StartAsync(cancellationToken);
        await _mixedModeController.WriteConfigAsync(cancellationToken);
        // Sources start in the order the container enumerates them, and StopAsync walks that same
        // sequence reversed.
        foreach (var dataSource in _dataSources)
        {
            _logger.LogInformation("Starting {name}", dataSource.Name);
            await dataSource.StartAsync(cancellationToken);
        }

        _logger.LogInformation("Starting {name}", _dataTarget.Name);
        await _dataTarget.StartAsync(cancellationToken);
        // Entered last, after every subscriber is in place. If any earlier StartAsync throws, the
        // exception propagates and the loop is never entered.
        _nativeMainLoopApi.InitMainLoop();
        _logger.LogInformation("Deem agent started.");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deem agent stopping.");
        // The loop is left before anything else stops, mirroring its place as the final step of
        // StartAsync.
        _nativeMainLoopApi.ExitMainLoop();
        await _dataTarget.StopAsync(cancellationToken);
        // This is LINQ's Enumerable.Reverse, which buffers the sequence and yields it back to
        // front.
        foreach (var dataSource in _dataSources.Reverse())
        {
            await dataSource.StopAsync(cancellationToken);
        }

        await _logsCollector.StopAsync(cancellationToken);
        await _deemConfigProvider.StopAsync(cancellationToken);
        // This class never starts the hub client; it only stops it, synchronously and without the
        // cancellation token, as the final step.
        _hubClient.Stop();
        _logger.LogInformation("Deem agent stopped.");
    }
}
