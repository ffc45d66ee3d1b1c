/*
 * Forwards app-change events raised by the native event hooks to the event router. StartAsync
 * registers one stored handler and StopAsync removes it. Each event passes two gates before
 * routing: the Deem-enabled flag, read from the config provider, and a match on both event type
 * and event name. Matching events are logged and handed to the router under the "macos_app_change"
 * log with the "snapshot" action. Routing failures and exceptions are only logged, so nothing is
 * thrown back into the native callback.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource
{
    public class AppChangeEventsDataSource : IDataSource
    {
        private const string LogName = "macos_app_change";
        private const string ActionName = "snapshot";

        private readonly INativeEventHooks _nativeEventHooks;
        /// <summary>
        /// Built once in the constructor so that StopAsync passes the very delegate instance that
        /// StartAsync registered.
        /// </summary>
        private readonly EventHandler<AppChangeEvent> _appChangeEventHandler;
        private readonly IEventRouter _eventRouter;
        private readonly IDeemConfigProvider _deemConfigProvider;
        private readonly ILogger<IDataSource> _logger;

        public AppChangeEventsDataSource(
            IDeemConfigProvider deemConfigProvider,
            INativeEventHooks nativeEventHooks, 
            IEventRouter eventRouter, 
            ILogger<IDataSource> logger)
        {
            _deemConfigProvider = deemConfigProvider;
            _nativeEventHooks = nativeEventHooks;
            _eventRouter = eventRouter;
            _logger = logger;
            _appChangeEventHandler = (sender, appChangeEvent) =>
            {
                // Read on every event rather than once at start, so turning Deem off stops routing
                // while the handler stays subscribed.
                if (_deemConfigProvider.DeemEnabled)
                {
                    ProcessEvent(appChangeEvent);
                }
            };
        }
    
        public string SourceName => "inProcSymbol";

        public string Name => "vmw_macos_app_change_events";

        /// <summary>
        /// Nothing to reload, because the filter values and the routing names are constants.
        /// </summary>
        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _nativeEventHooks.AddAppChangeEventHandler(_appChangeEventHandler);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _nativeEventHooks.RemoveAppChangeEventHandler(_appChangeEventHandler);
            return Task.CompletedTask;
        }

        private void ProcessEvent(AppChangeEvent appChangeEvent)
        {
            if (!ShouldProcessEvent(appChangeEvent))
            {
                return;
            }

            _logger.LogInformation("New AppChange event: {appChangeEvent}", appChangeEvent);
            // The try covers only the routing call, so a router exception is logged and swallowed
            // instead of reaching whoever raised the event.
            try
            {
                if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appChangeEvent))
                {
                    _logger.LogInformation("Failed to route log macos_app_change to forwarder.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error processing DevicePerf Event");
                _logger.LogDebug(ex, "Error Message: ");
            }
        }

        private bool ShouldProcessEvent(AppChangeEvent appChangeEvent)
        {
            // Both fields must match exactly and case-sensitively; an "apps" event with any other
            // name is dropped without logging.
            return appChangeEvent.EventType == "apps" && appChangeEvent.EventName == "Application Change";
        }
    }
}
