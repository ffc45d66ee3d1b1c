using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;
using EvteTo.Deem.Common;

namespace EvteTo.Deem.MacOS.NativeWrappers
{
    /// <summary>
    /// Forwards messages from the native log to the agent logger while it is registered with the
    /// native library.
    /// </summary>
    public class LibMacOSNativeLogsCollector : ILibMacOSNativeLogsCollector, IDeemModule
    {
        private delegate void RegisterLogsCollectorCallback(
            [MarshalAs(UnmanagedType.FunctionPtr)] LogsCollectorCallback callback);
        private readonly RegisterLogsCollectorCallback registerLogsCollectorCallback;

        private delegate void UnregisterLogsCollectorCallback();
        private readonly UnregisterLogsCollectorCallback unregisterLogsCollectorCallback;

        private delegate void LogsCollectorCallback(
            UInt32 fromLevel,
            string fromSubsystem,
            string fromMsg
        );

        // Allow the callback handler to log information
        private readonly ILogger<LibMacOSNativeLogsCollector> _logger;
        /// <summary>
        /// Held in a field so the delegate passed to native code stays reachable; if it were
        /// collected, native calls into it would fail.
        /// </summary>
        private readonly LogsCollectorCallback logsCollectorCallback;

        public LibMacOSNativeLogsCollector(
            IMacOSNativeLib macOSNativeLib,
            ILogger<LibMacOSNativeLogsCollector> logger)
        {
            _logger = logger;

            registerLogsCollectorCallback = macOSNativeLib
                .GetDelegateNamed<RegisterLogsCollectorCallback>("registerLogsCollectorCallback");
            unregisterLogsCollectorCallback = macOSNativeLib
                .GetDelegateNamed<UnregisterLogsCollectorCallback>("unregisterLogsCollectorCallback");

            // Created once, so every register call passes the same delegate instance.
            logsCollectorCallback = new LogsCollectorCallback(Log);
        }

        public string Name { get; }

        /// <summary>
        /// Start listening to macOS's Logs
        /// </summary>
        /// <param name="cancellationToken">External cancellation token</param>
        /// <returns>Task to wait for startup to finish</returns>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Register macOS Log handler
            registerLogsCollectorCallback(logsCollectorCallback);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Re-initialized the Logs callback handler
        /// </summary>
        /// <param name="cancellationToken">External cancellation token</param>
        /// <returns>Task to wait for reload to finish</returns>
        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            // Unregisters before registering again, so reloading does not stack a second
            // registration.
            unregisterLogsCollectorCallback();
            registerLogsCollectorCallback(logsCollectorCallback);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stop listening on macOS's Logs
        /// </summary>
        /// <param name="cancellationToken">External cancellation token</param>
        /// <returns>Task to wait for stop to finish</returns>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Unregister macOS Logs handler
            unregisterLogsCollectorCallback();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Native callback handler
        /// </summary>
        /// <param name="level">Log's Level</param>
        /// <param name="subsystem">Log's subsystem</param>
        /// <param name="message">Log's message</param>
        private void Log(uint level, string subsystem, string message)
        {
            // The native level is cast straight to LogLevel, so native values must match its
            // numbering, e.g. 2 is Information and 4 is Error. The subsystem is not logged.
            _logger.Log((LogLevel)level, "{message}", message);
        }
    }
}
