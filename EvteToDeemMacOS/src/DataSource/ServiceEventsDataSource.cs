/*
 * Forwards native service events to the event router under the macos_service log name while Deem
 * is enabled. The constructor keeps one handler instance, which StartAsync adds to the native
 * hooks and StopAsync removes. Each event is filtered first: only events of type services with a
 * non-empty name are logged and routed. A refused route or an exception during routing is logged,
 * not rethrown.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for Service
/// </summary>
public class ServiceEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_service";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<ServiceEvent> _serviceEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public ServiceEventsDataSource(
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
        _serviceEventHandler = (sender, serviceEvent) =>
        {
            // Read for each event, so disabling Deem silences the source without unsubscribing it.
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(serviceEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_service_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddServiceEventHandler(_serviceEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveServiceEventHandler(_serviceEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(ServiceEvent serviceEvent)
    {
        // The filter runs before logging, so rejected events leave no entry in the log.
        if (!ShouldProcessEvent(serviceEvent))
        {
            return;
        }

        _logger.LogInformation("New Service event: {serviceEvent}", serviceEvent);

        try
        {
            // A false return means the event was not forwarded. It is only logged at Information
            // level, and the event is not retried.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, serviceEvent))
            {
                _logger.LogInformation("Failed to route log macos_service to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Service Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(ServiceEvent serviceEvent)
    {
        // The name comes from GetEventName() rather than a property. A null or empty name rejects
        // the event even when the type is services.
        return serviceEvent.EventType == "services" && !string.IsNullOrEmpty(serviceEvent.GetEventName());
    }
}
