/*
 * Forwards application-unresponsive events from the native hooks to the event router, and keeps
 * the native handler registered only while the enabled flag is on. StartAsync subscribes to status
 * changes and registers at once if the flag is already on. StopAsync unsubscribes and forces
 * unregistration. HandleDeemStatusChange keeps the registration state under a one-slot semaphore,
 * so starts, stops and notifications on different threads cannot add or remove the handler twice.
 * Events that arrive are filtered by type and name, logged and routed, and routing errors are
 * logged rather than thrown.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for AppUnresponsive
/// </summary>
public class AppUnresponsiveEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_appunresponsive";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;
    /// <summary>
    /// With a capacity of one, this works as a mutex around the test and flip of _handlerRegistered
    /// and the matching add or remove call.
    /// </summary>
    private readonly SemaphoreSlim _eventRegistrationLock = new SemaphoreSlim(1, 1);

    private readonly EventHandler<AppUnresponsiveEvent> _appUnresponsiveEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly EventHandler<bool> _deemStatusChangedHandler;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// True exactly while _appUnresponsiveEventHandler is attached to the native hooks. It is read
    /// and written only under _eventRegistrationLock.
    /// </summary>
    private bool _handlerRegistered = false;

    /// <summary>
    /// .ctor
    /// </summary>
    public AppUnresponsiveEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        ILogger<IDataSource> logger)
    {
        _nativeEventHooks = nativeEventHooks;
        _deemConfigProvider = deemConfigProvider;
        _eventRouter = eventRouter;
        _logger = logger;

        _appUnresponsiveEventHandler = (sender, appUnresponsiveEvent) =>
        {
            // Still checked for each event, which covers events that arrive after the flag turns
            // off but before HandleDeemStatusChange has removed the handler.
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(appUnresponsiveEvent);
            }
        };
        // Subscribed from StartAsync to StopAsync; status changes then register or unregister the
        // native handler.
        _deemStatusChangedHandler = (sender, enabled) => { HandleDeemStatusChange(enabled); };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_app_unresponsive_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _deemConfigProvider.DeemStatusChanged += _deemStatusChangedHandler;
        // Subscribing before reading the flag means a change that lands between the two steps is
        // still seen. A repeated enable does nothing, because the registered flag blocks a second
        // add.
        if (_deemConfigProvider.DeemEnabled)
        {
            HandleDeemStatusChange(true);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _deemConfigProvider.DeemStatusChanged -= _deemStatusChangedHandler;
        // Called after unsubscribing, so no later notification can register the handler again. If
        // the handler was never added, this does nothing.
        HandleDeemStatusChange(false);
        return Task.CompletedTask;
    }

    private void HandleDeemStatusChange(bool enabled)
    {
        _eventRegistrationLock.Wait();
        // A call that repeats the current state falls through both branches. For example, true
        // while already registered changes nothing, so the native add happens once per change from
        // off to on.
        if (!_handlerRegistered && enabled)
        {
            _handlerRegistered = true;
            _nativeEventHooks.AddAppUnresponsiveEventHandler(_appUnresponsiveEventHandler);
        }
        else if (_handlerRegistered && !enabled)
        {
            _handlerRegistered = false;
            _nativeEventHooks.RemoveAppUnresponsiveEventHandler(_appUnresponsiveEventHandler);
        }
        _eventRegistrationLock.Release();
    }

    private void ProcessEvent(AppUnresponsiveEvent appUnresponsiveEvent)
    {
        if (!ShouldProcessEvent(appUnresponsiveEvent))
        {
            return;
        }

        _logger.LogInformation("New App Unresponsive event: {appUnresponsiveEvent}", appUnresponsiveEvent);

        try
        {
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appUnresponsiveEvent))
            {
                _logger.LogInformation("Failed to route log macos_appunresponsive to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing App Unresponsive Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(AppUnresponsiveEvent appUnresponsiveEvent)
    {
        // Same exact-match rule as the hang source but with a different EventName, so each source
        // keeps only its own events of type "apps".
        return appUnresponsiveEvent.EventType == "apps" && appUnresponsiveEvent.EventName == "Application Unresponsive";
    }
}
