/*
 * Forwards device performance-counter events from the native hooks to the event router. It builds
 * on BaseDataSource, which supplies the data store, config provider and logger. The handler is
 * attached in StartAsync and detached in StopAsync whatever the enabled flag says; the flag is
 * checked instead for each event as it fires. Events that pass the type and name check are logged
 * and routed. A refused route or an exception is logged as an error and the event is dropped.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.Store;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for DevicePerf
/// </summary>
[ExcludeFromCodeCoverage]
public class DevicePerfEventsDataSource : BaseDataSource
{
    private const string LogName = "macos_perf_counters";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    /// <summary>
    /// Held in a field so that StopAsync removes the same delegate instance that StartAsync added.
    /// </summary>
    private readonly EventHandler<DevicePerfEvent> _devicePerfEventHandler;

    private readonly IEventRouter _eventRouter;

    /// <summary>
    /// .ctor
    /// </summary>
    public DevicePerfEventsDataSource(
        IDataStore dataStore,
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        ILogger<IDataSource> logger)
        : base(dataStore, deemConfigProvider, logger)
    {
        _eventRouter = eventRouter;
        _nativeEventHooks = nativeEventHooks;

        // DeemConfigProvider and Logger come from the base class and are set by the base
        // constructor before this body runs.
        _devicePerfEventHandler = (sender, devicePerfEvent) =>
        {
            if (DeemConfigProvider.DeemEnabled)
            {
                ProcessEvent(devicePerfEvent);
            }
        };
    }

    /// <inheritdoc />
    public override string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public override string Name => "vmw_macos_device_perf_events";

    /// <inheritdoc />
    public override Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddDevicePerfEventHandler(_devicePerfEventHandler);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveDevicePerfEventHandler(_devicePerfEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(DevicePerfEvent devicePerfEvent)
    {
        if (!ShouldProcessEvent(devicePerfEvent))
        {
            return;
        }

        Logger.LogInformation("New DevicePerf event: {devicePerfEvent}", devicePerfEvent);

        try
        {
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, devicePerfEvent))
            {
                // A refused route is logged at error level here, while the other sources log it as
                // information.
                Logger.LogError("Failed to route log macos_perf_counters snapshot to forwarder.");
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Error processing DevicePerf Event");
            Logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(DevicePerfEvent devicePerfEvent)
    {
        // Both values must match exactly. For example, EventType "device_performance" with any
        // other EventName is dropped.
        return devicePerfEvent.EventType == "device_performance" && devicePerfEvent.EventName == "Performance Counters";
    }
}
