/*
 * Forwards native system-update events to the event router under the macos_system_update log name
 * while Deem is enabled. One handler instance is created in the constructor, added to the native
 * hooks by StartAsync and removed by StopAsync. Only events whose type is os_updates and whose
 * name is non-empty get through. Those are logged, then routed with the snapshot action, and a
 * failed or throwing route is only logged.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for System Update
/// </summary>
public class SystemUpdateEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_system_update";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<SystemUpdateEvent> _systemUpdateEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public SystemUpdateEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        ILogger<IDataSource> logger)
    {
        _deemConfigProvider = deemConfigProvider;
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _logger = logger;

        // One stored delegate so StopAsync can remove what StartAsync added.
        _systemUpdateEventHandler = (sender, systemUpdateEvent) =>
        {
            // Looked up for each event, so a change to DeemEnabled applies to the next update
            // without restarting the source.
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(systemUpdateEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_system_update_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddSystemUpdateEventHandler(_systemUpdateEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveSystemUpdateEventHandler(_systemUpdateEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(SystemUpdateEvent systemUpdateEvent)
    {
        // Filtered events leave no log entry, because the check comes before logging.
        if (!ShouldProcessEvent(systemUpdateEvent))
        {
            return;
        }

        _logger.LogInformation("New System Update event: {systemUpdateEvent}", systemUpdateEvent);

        try
        {
            // A false result from the router only produces an Information entry; the event is not
            // kept.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, systemUpdateEvent))
            {
                _logger.LogInformation("Failed to route log macos_system_update to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing System Update Event");
            // The exception detail goes to Debug level only.
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(SystemUpdateEvent systemUpdateEvent)
    {
        // Any non-empty name is accepted, unlike the crash source, which requires one fixed name.
        // A null or empty name rejects the event.
        return systemUpdateEvent.EventType == "os_updates" && !string.IsNullOrEmpty(systemUpdateEvent.EventName);
    }
}
