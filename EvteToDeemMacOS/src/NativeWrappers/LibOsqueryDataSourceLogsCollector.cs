/*
 * Forwards log messages from the native osquery data source library into the host's ILogger. The
 * constructor resolves the library's register and unregister functions once. StartAsync hands
 * native code one callback delegate, ReloadAsync unregisters and re-registers it, and StopAsync
 * unregisters it. Each native message then arrives in Log.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EvteTo.Deem.Common;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;

namespace EvteTo.Deem.MacOS.NativeWrappers;

public class LibOsqueryDataSourceLogsCollector : ILibOsqueryDataSourceLogsCollector, IDeemModule
{
    public LibOsqueryDataSourceLogsCollector(IOsQueryDatasourceLib osQueryDatasourceLib, ILogger<LibOsqueryDataSourceLogsCollector> logger)
    {
        _logger = logger;
        // Resolving both functions here means a missing export throws during construction rather
        // than at start or stop.
        registerLogsCollectorCallback = osQueryDatasourceLib.GetDelegateNamed<RegisterLogsCollectorCallback>("registerLogsCollectorCallback");
        unregisterLogsCollectorCallback = osQueryDatasourceLib.GetDelegateNamed<UnregisterLogsCollectorCallback>("unregisterLogsCollectorCallback");

        // Created once so that Start and Reload pass the very same delegate instance to native
        // code each time.
        logsCollectorCallback = Log;
    }

    public string Name { get; }
   
    public Task StartAsync(CancellationToken cancellationToken)
    {
        registerLogsCollectorCallback(logsCollectorCallback);
        return Task.CompletedTask;
    }

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        // The order matters: unregister first, then register again with the same delegate held in
        // the field.
        unregisterLogsCollectorCallback();
        registerLogsCollectorCallback(logsCollectorCallback);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        unregisterLogsCollectorCallback();
        return Task.CompletedTask;
    }

    private void Log(uint level, string subsystem, string message)
    {
        // The native level is cast straight to LogLevel, so its number must follow that enum's
        // scale; for example, 2 becomes Information and 4 becomes Error.
        _logger.Log((LogLevel)level, "{message}", message);
    } 

    #region Code for Closing Logs Callback Handler chain

    // The delegate is kept in a field so that the garbage collector
    // does not collect it while native code still holds the callback pointer.
    private readonly LogsCollectorCallback logsCollectorCallback;

    private readonly RegisterLogsCollectorCallback registerLogsCollectorCallback;
    private readonly UnregisterLogsCollectorCallback unregisterLogsCollectorCallback;

    private readonly ILogger<LibOsqueryDataSourceLogsCollector> _logger;

    private delegate void LogsCollectorCallback(uint level, string subsystem, string message);

    /// <summary>
    /// MarshalAs FunctionPtr makes the delegate reach native code as a plain unmanaged function
    /// pointer.
    /// </summary>
    private delegate void RegisterLogsCollectorCallback([MarshalAs(UnmanagedType.FunctionPtr)] LogsCollectorCallback callback);

    private delegate void UnregisterLogsCollectorCallback();

    #endregion
}
