/*
 * Forwards asset-info events from the native hooks to the event router, unless mixed mode is on;
 * then this source never attaches its handler. The mixed-mode setting is read once in the
 * constructor, so StartAsync and StopAsync always agree on whether to add and remove the handler.
 * While the handler is attached, an event is dropped if the enabled flag is off or its type is not
 * asset_info. Other events are logged and routed, and routing errors are logged rather than
 * thrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource;

/// <summary>
/// Native event type for AssetInfo
/// </summary>
public class AssetEventsDataSource : IDataSource, IDeemModule
{
    private const string LogName = "macos_asset_info";

    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;

    private readonly EventHandler<AssetEvent> _assetEventHandler;

    private readonly IEventRouter _eventRouter;

    private readonly IDeemConfigProvider _deemConfigProvider;

    private readonly ILogger<IDataSource> _logger;

    /// <summary>
    /// Taken once from IOptions.Value, so later changes to the options do not reach this source.
    /// </summary>
    private readonly MixedModeOptions _mixedModeOptions;

    /// <summary>
    /// .ctor
    /// </summary>
    public AssetEventsDataSource(
        IDeemConfigProvider deemConfigProvider,
        INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter,
        IOptions<MixedModeOptions> mixedModeOptions,
        ILogger<IDataSource> logger)
    {
        _deemConfigProvider = deemConfigProvider;
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _mixedModeOptions = mixedModeOptions.Value;
        _logger = logger;

        _assetEventHandler = (sender, assetEvent) =>
        {
            if (_deemConfigProvider.DeemEnabled)
            {
                ProcessEvent(assetEvent);
            }
        };
    }

    /// <inheritdoc />
    public string SourceName => "inProcSymbol";

    /// <inheritdoc />
    public string Name => "vmw_macos_asset_info_events";

    /// <inheritdoc />
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handler is attached only when mixed mode is off. With mixed mode on, no asset events
        // reach this source, and only a debug line is written.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
            _nativeEventHooks.AddAssetEventHandler(_assetEventHandler);
        }
        else
        {
            _logger.LogDebug("Mixed Mode is enabled, TLM will harvest the asset info.");
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Follows the same branch as StartAsync, so a remove is issued only for a handler that was
        // added.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
            _nativeEventHooks.RemoveAssetEventHandler(_assetEventHandler);
        }
        else
        {
            _logger.LogDebug("Mixed Mode is enabled, TLM harvests the asset info.");
        }
        return Task.CompletedTask;
    }

    private void ProcessEvent(AssetEvent assetEvent)
    {
        if (!ShouldProcessEvent(assetEvent))
        {
            return;
        }

        _logger.LogInformation("New Asset event: {assetEvent}", assetEvent);

        try
        {
            // If the route is refused, an information line is logged and the event is dropped.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, assetEvent))
            {
                _logger.LogInformation("Failed to route log macos_asset_info to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Asset Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }

    private bool ShouldProcessEvent(AssetEvent assetEvent)
    {
        // Only EventType is checked; EventName is ignored for asset events.
        return assetEvent.EventType == "asset_info";
    }
}
