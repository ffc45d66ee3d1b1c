/*
 * Forwards network events and network-adapter events from the native hooks to the event router,
 * under one log name and action. As in the unresponsive source, the handlers stay attached only
 * while the enabled flag is on. StartAsync subscribes to status changes and registers if the flag
 * is already on; StopAsync unsubscribes and unregisters. The two native handlers are added and
 * removed together under a one-slot semaphore and share one registered flag. Events are not
 * filtered by type or name: each one received while enabled is logged and routed, and routing
 * errors are logged rather than thrown.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for Network
/// </summary>
public class NetworkEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_network_events";
    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;
    /// <summary>
    /// Serialises HandleDeemStatusChange, so the flag test and the paired add or remove calls
    /// happen as one step.
    /// </summary>
    private readonly SemaphoreSlim _eventRegistrationLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Both delegates are stored so that removal uses the same instances that were added.
    /// </summary>
    private readonly EventHandler<NetworkAdapterEvent> _adapterEventHandler;
    private readonly EventHandler<NetworkEvent> _networkEventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly IDeemConfigProvider _deemConfigProvider;
    private readonly EventHandler<bool> _deemStatusChangedHandler;
    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// One flag covers both handlers, because they are always attached and detached as a pair.
    /// </summary>
    private bool _handlerRegistered = false;

    /// <summary>
    /// .ctor
    /// </summary>
    public NetworkEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        ILogger<IDataSource> logger)
    {
        _deemConfigProvider = deemConfigProvider;
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _logger = logger;

        _adapterEventHandler = (sender, adapterEvent) =>
        {
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(adapterEvent);
            }
        };

        _networkEventHandler = (sender, networkEvent) =>
        {
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(networkEvent);
            }
        };
        // Status changes drive registration from StartAsync to StopAsync.
        _deemStatusChangedHandler = (sender, enabled) => { HandleDeemStatusChange(enabled); };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_network_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _deemConfigProvider.DeemStatusChanged += _deemStatusChangedHandler;
        // Subscribing first means a status change that arrives between these two steps is still
        // handled. The registered flag makes a duplicate enable do nothing.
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
        // Unregisters both handlers even if no status change ever arrived. Does nothing if they
        // were never added.
        HandleDeemStatusChange(false);
        return Task.CompletedTask;
    }

    private void HandleDeemStatusChange(bool enabled)
    {
        _eventRegistrationLock.Wait();
        // For example, enabled=true while registered, or false while unregistered, skips both
        // branches, so neither handler is added or removed twice.
        if (!_handlerRegistered && enabled)
        {
            _handlerRegistered = true;
            _nativeEventHooks.AddNetworkAdapterEventHandler(_adapterEventHandler);
            _nativeEventHooks.AddNetworkEventHandler(_networkEventHandler);
        }
        else if (_handlerRegistered && !enabled)
        {
            _handlerRegistered = false;
            _nativeEventHooks.RemoveNetworkAdapterEventHandler(_adapterEventHandler);
            _nativeEventHooks.RemoveNetworkEventHandler(_networkEventHandler);
        }
        _eventRegistrationLock.Release();
    }

    /// <summary>
    /// The overload is chosen by the event's static type. Network and adapter events share LogName
    /// and ActionName, so the log name does not tell them apart when they are routed.
    /// </summary>
    private void ProcessEvent(NetworkEvent networkEvent)
    {
        _logger.LogInformation("New Network event: {networkEvent}", networkEvent);

        try
        {
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, networkEvent))
            {
                _logger.LogInformation("Failed to route log {LogName} to forwarder.", LogName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Network Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    /// <summary>
    /// Same steps as the network overload, differing only in the event type and the log messages.
    /// </summary>
    private void ProcessEvent(NetworkAdapterEvent adapterEvent)
    {
        _logger.LogInformation("New Adapter event: {adapterEvent}", adapterEvent);

        try
        {
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, adapterEvent))
            {
                _logger.LogInformation("Failed to route log {LogName} to forwarder.", LogName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Network Adapter Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }
}
