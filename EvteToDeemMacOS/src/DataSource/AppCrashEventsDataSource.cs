/*
 * Forwards app-crash events from the native event hooks to the event router, using the same
 * pattern as the app-change source. StartAsync attaches a handler that is created once and stored,
 * and StopAsync detaches that same handler. An event is routed only while Deem is enabled and only
 * when its type is "apps" and its name is "Application Crash". It goes out under the
 * "macos_appcrash" log with the "snapshot" action. A failed route and any exception are logged and
 * never rethrown.
 */
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.MacOS.NativeWrappers;

namespace EvteTo.Deem.MacOS.DataSource
{
    public class AppCrashEventsDataSource : IDataSource
    {
        private const string LogName = "macos_appcrash";
        private const string ActionName = "snapshot";

        private readonly INativeEventHooks _nativeEventHooks;
        /// <summary>
        /// Kept in a field so the remove call in StopAsync receives the same delegate that the add
        /// call in StartAsync received.
        /// </summary>
        private readonly EventHandler<AppCrashEvent> _appCrashEventHandler;
        private readonly IEventRouter _eventRouter;
        private readonly IDeemConfigProvider _deemConfigProvider;
        private readonly ILogger<IDataSource> _logger;

        public AppCrashEventsDataSource(
            IDeemConfigProvider deemConfigProvider,
            INativeEventHooks nativeEventHooks,
            IEventRouter eventRouter,
            ILogger<IDataSource> logger)
        {
            _deemConfigProvider = deemConfigProvider;
            _nativeEventHooks = nativeEventHooks;
            _eventRouter = eventRouter;
            _logger = logger;
            _appCrashEventHandler = (sender, appCrashEvent) =>
            {
                // Evaluated for each incoming event, so a config change takes effect without
                // restarting the source.
                if (_deemConfigProvider.DeemEnabled)
                {
                    ProcessEvent(appCrashEvent);
                }
            };
        }

        public string SourceName => "inProcSymbol";

        public string Name => "vmw_macos_app_crash_events";

        /// <summary>
        /// A no-op: this source has no settings that could change.
        /// </summary>
        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _nativeEventHooks.AddAppCrashEventHandler(_appCrashEventHandler);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _nativeEventHooks.RemoveAppCrashEventHandler(_appCrashEventHandler);
            return Task.CompletedTask;
        }

        private void ProcessEvent(AppCrashEvent appCrashEvent)
        {
            if (!ShouldProcessEvent(appCrashEvent))
            {
                return;
            }

            _logger.LogInformation("New App Crash event: {appCrashEvent}", appCrashEvent);
            // Only the router call is guarded; a false return and an exception are both just
            // logged.
            try
            {
                if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appCrashEvent))
                {
                    _logger.LogInformation("Failed to route log macos_appcrash to forwarder.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error processing App Crash Event");
                _logger.LogDebug(ex, "Error Message: ");
            }
        }

        private bool ShouldProcessEvent(AppCrashEvent appCrashEvent)
        {
            // An exact, case-sensitive match on both fields; any other event is ignored silently.
            return appCrashEvent.EventType == "apps" && appCrashEvent.EventName == "Application Crash";
        }
    }
}
