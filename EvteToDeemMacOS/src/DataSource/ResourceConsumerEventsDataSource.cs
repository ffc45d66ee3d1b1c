/*
 * Forwards native resource-consumption samples to the event router, but only while the config
 * provider reports Deem as enabled. The constructor builds one handler delegate. StartAsync
 * subscribes it on the native hooks and StopAsync unsubscribes that same instance. Each sample is
 * split into events: its device event is routed every time, and of its app events only those that
 * pass ShouldProcessEvent follow. All of them go under one log name and action, and errors inside
 * the routing loop are logged rather than thrown back to the native caller.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for ResourceConsumer: one sample routes the device totals and each app entry.
/// </summary>
public class ResourceConsumerEventsDataSource : IDataSource, IDeemModule
{
    /// <summary>
    /// Used as the log name for both the device event and every app event. The failure message in
    /// ProcessEvent repeats it as literal text, so renaming it means changing both.
    /// </summary>
    private const string LogName = "macos_resource_consumption";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<ResourceConsumerEvent> _resourceConsumerEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// .ctor
    /// </summary>
    public ResourceConsumerEventsDataSource(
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
        _resourceConsumerEventHandler = (sender, resourceConsumerEvent) =>
        {
            // Checked on every sample rather than at subscription, so toggling DeemEnabled takes
            // effect without restarting the source. While it is off, samples are dropped, not held
            // back.
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(resourceConsumerEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_resource_consumer_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        // Nothing to reload: the handler reads DeemEnabled anew for each sample.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddResourceConsumerEventHandler(_resourceConsumerEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveResourceConsumerEventHandler(_resourceConsumerEventHandler);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sample itself is no event: its device event and each of its app events are routed.
    /// </summary>
    private void ProcessEvent(ResourceConsumerEvent resourceConsumerEvent)
    {
        _logger.LogInformation("New Resource Consumer event: {resourceConsumerEvent}", resourceConsumerEvent);

        try
        {
            // The device event always comes first and is never filtered. For example, a sample
            // with three app events of which one matches yields two routed events: the device
            // event, then that app event.
            var events = new List<IIntelligenceEvent> { resourceConsumerEvent.DeviceConsumerEvent };
            events.AddRange(resourceConsumerEvent.AppConsumerEvents.Where(ShouldProcessEvent));
            foreach (var intelligenceEvent in events)
            {
                // A false result only logs and moves on, so one refused event does not keep the
                // rest of the sample from routing. An exception, by contrast, ends the loop at
                // that event.
                if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, intelligenceEvent))
                {
                    _logger.LogInformation("Failed to route log macos_resource_consumption to forwarder.");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Resource Consumer Event");
            // The exception itself is logged only at Debug level; the Error entry carries no
            // detail.
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    /// <summary>
    /// Both fields must equal the literals exactly, using ordinal, case-sensitive string equality.
    /// A null field fails the test.
    /// </summary>
    private bool ShouldProcessEvent(AppResourceConsumerEvent appResourceConsumerEvent)
    {
        return appResourceConsumerEvent.EventType == "resource_consumption" && appResourceConsumerEvent.EventName == "app_resource_consumption";
    }
}
