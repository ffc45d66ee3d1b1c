/*
 * Forwards application-hang events from the native hooks to the event router, under the log name
 * and action below. The constructor builds the handler, StartAsync attaches it and StopAsync
 * detaches it, so events arrive only between those calls. Each event must pass two checks before
 * it is logged and routed: the enabled flag, read when the event fires, and a type and name match.
 * Routing failures and exceptions are logged, not thrown, so they never reach the native caller.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for AppHang
/// </summary>
public class AppHangEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_apphang";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    /// <summary>
    /// Kept in a field so that add and remove get the same delegate instance. A fresh lambda would
    /// not match on removal, and the handler would stay attached.
    /// </summary>
    private readonly EventHandler<AppHangEvent> _appHangEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public AppHangEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        ILogger<IDataSource> logger)
    {
        _nativeEventHooks = nativeEventHooks;
        _deemConfigProvider = deemConfigProvider;
        _eventRouter = eventRouter;
        _logger = logger;

        // The enabled flag is checked for each event, so turning it off drops events without
        // unhooking the handler.
        _appHangEventHandler = (sender, appHangEvent) =>
        {
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(appHangEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_app_hang_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddAppHangEventHandler(_appHangEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveAppHangEventHandler(_appHangEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(AppHangEvent appHangEvent)
    {
        if (!ShouldProcessEvent(appHangEvent))
        {
            return;
        }

        _logger.LogInformation("New App Hang event: {appHangEvent}", appHangEvent);

        try
        {
            // A false return and an exception both end with a log line. The event is dropped and
            // not retried.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appHangEvent))
            {
                _logger.LogInformation("Failed to route log macos_apphang to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing App Hang Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(AppHangEvent appHangEvent)
    {
        // Both strings must match exactly and with the same case. For example, EventType "apps"
        // with EventName "Application Unresponsive" is rejected here.
        return appHangEvent.EventType == "apps" && appHangEvent.EventName == "Application Hang";
    }
}
