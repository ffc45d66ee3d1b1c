/*
 * Forwards native system-crash events to the event router under the macos_system_crash log name
 * while Deem is enabled. The constructor builds one handler, which StartAsync attaches to the
 * native hooks and StopAsync detaches. An event passes only if its type is devices and its name is
 * exactly System Crash. Passing events are logged and then routed with the snapshot action, and
 * routing errors are logged instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for System Crash
/// </summary>
public class SystemCrashEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_system_crash";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<SystemCrashEvent> _systemCrashEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public SystemCrashEventsDataSource(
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
        _systemCrashEventHandler = (sender, systemCrashEvent) =>
        {
            // Evaluated per event, so switching Deem off stops forwarding while the handler stays
            // attached.
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(systemCrashEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_system_crash_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddSystemCrashEventHandler(_systemCrashEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveSystemCrashEventHandler(_systemCrashEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(SystemCrashEvent systemCrashEvent)
    {
        // Events that fail the filter return silently, before the Information log line.
        if (!ShouldProcessEvent(systemCrashEvent))
        {
            return;
        }

        _logger.LogInformation("New System Crash event: {systemCrashEvent}", systemCrashEvent);

        try
        {
            // A refused route is logged and the event is dropped; nothing is queued for a later
            // attempt.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, systemCrashEvent))
            {
                _logger.LogInformation("Failed to route log macos_system_crash to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing System Crash Event");
            // Only the Debug entry carries the exception; the Error entry is a fixed message.
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(SystemCrashEvent systemCrashEvent)
    {
        // Exact, case-sensitive match on both fields, including the space in the name. For
        // example, a name of "system crash" is rejected.
        return systemCrashEvent.EventType == "devices" && systemCrashEvent.EventName == "System Crash";
    }
}
