/*
 * Forwards native application process events to the event router while the agent is enabled.
 * StartAsync registers one handler with the native hooks and StopAsync removes it. The handler
 * reads DeemEnabled on every event, so disabling stops forwarding without unsubscribing. Each
 * accepted event gets an application name, is logged, and is routed under its own log name with
 * the action "added".
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for Process: start, exit, foreground and background of applications, which
/// the event processor pairs by user and process id.
/// </summary>
public class ProcessEventsDataSource : IDataSource, IDeemModule
{
    private const string ActionName = "added";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<ProcessEvent> _processEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public ProcessEventsDataSource(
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
        _processEventHandler = (sender, processEvent) =>
        {
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(processEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_process_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        // Nothing needs reloading, because the only setting used, DeemEnabled, is read again on
        // every event.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddProcessEventHandler(_processEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveProcessEventHandler(_processEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(ProcessEvent processEvent)
    {
        // Rejected events return before they are changed or logged.
        if (!ShouldProcessEvent(processEvent))
        {
            return;
        }

        // The native record has no application name: it is the file name of the process path.
        processEvent.Application = Path.GetFileName(processEvent.Path);
        // The event is logged before routing, so it is logged even when routing then fails or
        // throws.
        processEvent.LogNewEvent(_logger);

        try
        {
            if (!_eventRouter.TryRouteToForwarder(processEvent.GetLogName(), ActionName, processEvent))
            {
                // A false result is only logged at Information level, and the event is neither
                // retried nor kept.
                _logger.LogInformation("Failed to route log {LogName} to forwarder.", processEvent.GetLogName());
            }
        }
        catch (Exception e)
        {
            // Routing exceptions stop here instead of reaching the code that raised the native
            // event; the exception details appear only at Debug level.
            _logger.LogError("Error processing Process Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(ProcessEvent processEvent)
    {
        // Only events whose type string is exactly "apps" (case-sensitive) and whose event name is
        // non-empty pass.
        return processEvent.EventTypeString == "apps" && !string.IsNullOrEmpty(processEvent.GetEventName());
    }
}
