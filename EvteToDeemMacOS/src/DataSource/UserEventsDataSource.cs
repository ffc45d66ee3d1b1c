/*
 * Turns native user-session and process notifications into user events and routes them to the
 * forwarder. On macOS below 14, or when the version cannot be parsed, StartAsync subscribes stored
 * handlers to the native hooks. StopAsync removes those same delegates before exiting and
 * disposing the native main loop. Process events are not forwarded themselves; they set volatile
 * screen saver and login window flags, which ShouldProcessEvent uses to drop duplicate or
 * out-of-context lock and unlock events. Whenever the agent is enabled, boot and shutdown events
 * are emitted once per distinct timestamp, deduplicated through small cache files.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Store;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.Utils;
using EvteTo.Deem.MacOS.NativeWrappers;
using EvteTo.Deem.MacOS.Utils;

namespace EvteTo.Deem.MacOS.DataSource;

[ExcludeFromCodeCoverage]
public class UserEventsDataSource : BaseDataSource
{
    private readonly INativeMainLoopApi _nativeMainLoopApi;
    private readonly INativeEventHooks _nativeEventHooks;
    /// <summary>
    /// Handlers are kept in fields so that StopAsync can unsubscribe the exact delegate instances
    /// that StartAsync added.
    /// </summary>
    private readonly EventHandler<UserEvent> _userEventHandler;
    private readonly EventHandler<ProcessEvent> _processEventHandler;
    private readonly IEventRouter _eventRouter;
    /// <summary>
    /// File names, joined with the configured cache path, that hold the last boot and shutdown
    /// timestamps already sent.
    /// </summary>
    private readonly string _bootTimeCache = "bootTimeCache";
    private readonly string _shutdownTimeCache = "shutdownTimeCache";
    private readonly IDeviceEventsTimeLog _deviceEventsTimeLog;
    private readonly NativeCacheOptions _cacheOptions;
    private readonly Version _macVersion;
    /// <summary>
    /// Lets only one HandleDeemEnabled run at a time. Without it, start-up and a status change
    /// could both read the cache before either writes it, and send the same boot event twice.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new(1, 1);
    /// <summary>
    /// Session state set from native callbacks: whether the screen saver is running, whether the
    /// login window is active, and whether a lock or unlock was already forwarded in the current
    /// login window cycle.
    /// </summary>
    private volatile bool screenSaverIsOn;
    private volatile bool loginWindowIsOn;
    /// <summary>
    /// Pid of the ScreenSaverEngine process that turned the screen saver on; only that process
    /// ending turns it off again.
    /// </summary>
    private int screenSaverPid;
    private volatile bool lockedProcessed;
    private volatile bool unlockedProcessed;
    /// <summary>
    /// Pid of the last activated loginwindow process; its deactivation closes the lock cycle.
    /// </summary>
    private int logonPid;

    public UserEventsDataSource(IDataStore dataStore, IDeemConfigProvider deemConfigProvider,
        INativeMainLoopApi nativeMainLoopApi,
        INativeEventHooks nativeEventHooks,
        IDeviceEventsTimeLog deviceEventsTimeLog,
        IEventRouter eventRouter,
        IOptions<NativeCacheOptions> cacheOptions,
        IVersionUtils versionUtils,
        ILogger<IDataSource> logger)
        : base(dataStore, deemConfigProvider, logger)
    {
        _nativeMainLoopApi = nativeMainLoopApi;
        _nativeEventHooks = nativeEventHooks;
        _deviceEventsTimeLog = deviceEventsTimeLog;
        _eventRouter = eventRouter;
        _cacheOptions = cacheOptions.Value;
        // If parsing fails, _macVersion stays null. StartAsync and StopAsync treat null like a
        // version below 14, so the hooks are still enabled.
        if(!Version.TryParse(versionUtils.GetOSVersion(), out _macVersion))
        {
            Logger.LogError("Could not detect macOS version. Will try enabling User & Process Events");
        }
        // Events that arrive while the agent is disabled are dropped, not queued.
        _userEventHandler = async (sender, userEvent) =>
        {
            if (DeemConfigProvider.DeemEnabled)
            {
                await UserEventReceivedAsync(userEvent);
            }
        };
        _processEventHandler = async (sender, processEvent) =>
        {
            if (DeemConfigProvider.DeemEnabled)
            {
                await ProcessEventReceivedAsync(processEvent);
            }
        };

        // This subscription lasts for the object's lifetime and uses no token, so every later
        // enable re-runs the boot and shutdown check.
        DeemConfigProvider.DeemStatusChanged += async (sender, enabled) =>
        {
            if (enabled) await HandleDeemEnabled(CancellationToken.None);
        };
    }

    public override string SourceName => "inProcSymbol";
    public override string Name => "vmw_macos_user_events";

    public override Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Example: "13.6" parses to major 13 and enables the hooks; "14.0" skips them.
        if (_macVersion == null || _macVersion.Major < 14)
        {
            Logger.LogInformation("macOS {MajorVersion}.{MinorVersion} detected. {Message}", _macVersion?.Major.ToString(), _macVersion?.Minor.ToString(), "Enabling User & Process events.");
            _nativeEventHooks.AddUserEventHandler(_userEventHandler);
            _nativeEventHooks.AddProcessEventHandler(_processEventHandler);
        }
        else
        {
            Logger.LogInformation("macOS {MajorVersion}.{MinorVersion} detected. {Message}", _macVersion.Major.ToString(), _macVersion.Minor.ToString(), "User & Process events not supported. Will not be enabled.");
        }

        if (DeemConfigProvider.DeemEnabled)
        {
            await HandleDeemEnabled(cancellationToken);
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Mirrors the condition in StartAsync, so handlers are removed only where they were added.
        if (_macVersion == null || _macVersion.Major < 14)
        {
            _nativeEventHooks.RemoveUserEventHandler(_userEventHandler);
            _nativeEventHooks.RemoveProcessEventHandler(_processEventHandler);
        }
        _nativeMainLoopApi.ExitMainLoop();
        _nativeMainLoopApi.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Filters the event through ShouldProcessEvent, then routes it to the forwarder under its log
    /// name with the action "added". Routing failures, whether a false result or an exception, are
    /// logged and not retried.
    /// </summary>
    private Task UserEventReceivedAsync(UserEvent e)
    {
        if (!ShouldProcessEvent(e))
        {
            Logger.LogInformation("Ignored New user event: {e}", e);
            return Task.CompletedTask;
        }
        Logger.LogInformation("New user event: {e}", e);
        try
        {
            if(!_eventRouter.TryRouteToForwarder(e.GetLogName(), "added", e))
            {
                Logger.LogError("Error routing User Event");
            }
        }
        catch (Exception exception)
        {
            Logger.LogError("Error processing User Event");
            Logger.LogDebug(exception, "Error Message: ");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Decides whether a user event is forwarded and updates the lock cycle flags. Example:
    /// loginwindow activates, the first LOCK passes and sets lockedProcessed, and a second LOCK is
    /// dropped. UNLOCK then passes and sets unlockedProcessed, and a second UNLOCK is dropped.
    /// LOGON, LOGOUT or loginwindow deactivation resets the cycle. Event types not listed keep the
    /// default of true.
    /// </summary>
    private bool ShouldProcessEvent(UserEvent userEvent)
    {
        var shouldProcessEvent = true;
        switch (userEvent.EventType)
        {
            case UserEventsDefs.UE_LOGON:
            case UserEventsDefs.UE_LOGOUT:
                loginWindowIsOn = false;
                lockedProcessed = false;
                unlockedProcessed = false;
                shouldProcessEvent = true;
                break;

            case UserEventsDefs.UE_LOCK:
                // A lock is dropped when no login window is up, while the screen saver runs, or
                // once a lock was already forwarded in this cycle.
                if (!loginWindowIsOn || screenSaverIsOn || lockedProcessed)
                {
                    shouldProcessEvent = false;
                }
                else
                {
                    lockedProcessed = true;
                    shouldProcessEvent = true;
                }

                break;

            case UserEventsDefs.UE_UNLOCK:
                // An unlock needs a forwarded lock first, so an unlock without a matching lock is
                // dropped.
                if (!loginWindowIsOn || screenSaverIsOn || !lockedProcessed || unlockedProcessed)
                {
                    shouldProcessEvent = false;
                }
                else
                {
                    unlockedProcessed = true;
                    shouldProcessEvent = true;
                }

                break;
            case UserEventsDefs.UE_LOGON_FAILED:
                // A failed logon from an already logged-on session outside the login window is
                // dropped; every other failed logon passes.
                if(userEvent is { IsAlreadyLogon: true, IsFromLoginWindow: false })
                {
                    shouldProcessEvent = false;
                }
                else
                {
                    shouldProcessEvent = true;
                }
                break;
            case UserEventsDefs.UE_SLEEP:
            case UserEventsDefs.UE_WAKE:
            case UserEventsDefs.UE_BOOT:
            case UserEventsDefs.UE_SHUTDOWN:
            case UserEventsDefs.UE_SCREEN_SAVER_ON:
            case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                shouldProcessEvent = true;
                break;
        }

        return shouldProcessEvent;
    }

    /// <summary>
    /// Branches are checked in order and only the first match acts. Process events that match none
    /// are ignored.
    /// </summary>
    private async Task ProcessEventReceivedAsync(ProcessEvent e)
    {
        // Any started process whose path contains ScreenSaverEngine counts as the screen saver.
        // Its pid is saved so that only that process ending turns the state off.
        if (e.Path.Contains("ScreenSaverEngine") && e.EventType == ProcessEventsDefs.PE_PROCESS_STARTED)
        {
            Logger.LogInformation("Screen Saver activated");

            screenSaverIsOn = true;
            screenSaverPid = e.Pid;

            var userEvent = new UserEvent();
            userEvent.EventType = UserEventsDefs.UE_SCREEN_SAVER_ON;
            userEvent.Uid = e.Uid;
            userEvent.Username = e.UserName;

            // The synthesized event goes through the same filter and routing as native user
            // events.
            await UserEventReceivedAsync(userEvent);
        }
        else if (screenSaverIsOn && e.EventType == ProcessEventsDefs.PE_PROCESS_ENDED && e.Pid == screenSaverPid)
        {
            Logger.LogInformation("Screen Saver deactivated");

            screenSaverIsOn = false;
            screenSaverPid = 0;

            var userEvent = new UserEvent();
            userEvent.EventType = UserEventsDefs.UE_SCREEN_SAVER_OFF;
            userEvent.Uid = e.Uid;
            userEvent.Sid = e.Sid;
            userEvent.Username = e.UserName;

            await UserEventReceivedAsync(userEvent);
        }
        else if (e.Path.Equals("/System/Library/CoreServices/loginwindow.app/Contents/MacOS/loginwindow") && e.EventType == ProcessEventsDefs.PE_PROCESS_ACTIVATED)
        {
            // Reached when loginwindow at the exact system path is activated. This opens a cycle
            // in which lock and unlock events can be forwarded.
            logonPid = e.Pid;
            loginWindowIsOn = true;
            Logger.LogInformation("Login Windows activated");
        }
        else if (e.Pid == logonPid && e.EventType == ProcessEventsDefs.PE_PROCESS_DEACTIVATED)
        {
            // Deactivation of the saved loginwindow pid closes the cycle and clears the lock and
            // unlock flags.
            loginWindowIsOn = false;
            lockedProcessed = false;
            unlockedProcessed = false;
            Logger.LogInformation("Login Windows deactivated");
        }
    }

    /// <summary>
    /// Emits a boot event only when the current boot time differs from the cached one. The cache is
    /// written before routing, so that timestamp is not routed again even if routing then fails.
    /// </summary>
    private async Task InsertMachineBootEvent()
    {
        if(!_deviceEventsTimeLog.GetBootTime(out var boot))
        {
            Logger.LogWarning("Failed to get boot timestamp");
            return;
        }

        var userEvent = new UserEvent();
        userEvent.EventType = UserEventsDefs.UE_BOOT;
        userEvent.Timestamp = (long)boot;
        // Boot and shutdown are system events, so uid and sid are zero and the username is empty.
        userEvent.Uid = 0;
        userEvent.Sid = 0;
        userEvent.Username = string.Empty;
        if(ReadTimestamp(false) == boot)
        {
            Logger.LogDebug("Ignore this boot event because it has already been sent.");
            return;
        }

        WriteTimestamp(boot, false);

        await UserEventReceivedAsync(userEvent);
    }

    /// <summary>
    /// Same flow as the boot event, using the shutdown time and its own cache file.
    /// </summary>
    private async Task InsertMachineShutdownEvent()
    {
        if(!_deviceEventsTimeLog.GetShutdownTime(out var shutdown))
        {
            Logger.LogWarning("Failed to get boot timestamp");
            return;
        }

        var userEvent = new UserEvent();
        userEvent.EventType = UserEventsDefs.UE_SHUTDOWN;
        userEvent.Timestamp = (long)shutdown;
        userEvent.Uid = 0;
        userEvent.Sid = 0;
        userEvent.Username = string.Empty;

        if(ReadTimestamp(true) == shutdown)
        {
            Logger.LogDebug("Ignore this shutdown event because it has already been sent.");
            return;
        }

        WriteTimestamp(shutdown, true);

        await UserEventReceivedAsync(userEvent);
    }

    /// <summary>
    /// Stores the timestamp as decimal text in the boot or shutdown cache file, creating the cache
    /// directory first when it is missing.
    /// </summary>
    private void WriteTimestamp(ulong timestamp, bool shutdown)
    {
        var path = Path.Join(_cacheOptions.Path, _bootTimeCache);
        if (shutdown)
            path = Path.Join(_cacheOptions.Path, _shutdownTimeCache);

        if (!Directory.Exists(_cacheOptions.Path))
        {
            Directory.CreateDirectory(_cacheOptions.Path);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.WriteAllText(path, timestamp.ToString());
    }

    /// <summary>
    /// Returns the cached timestamp, or 0 when the file is missing or its text is not a valid
    /// unsigned number. Any nonzero system time therefore counts as new.
    /// </summary>
    private ulong ReadTimestamp(bool shutdown)
    {
        var path = Path.Join(_cacheOptions.Path, _bootTimeCache);
        if (shutdown)
            path = Path.Join(_cacheOptions.Path, _shutdownTimeCache);

        var result = 0UL;

        if (File.Exists(path))
        {
            var text = File.ReadAllText(path);
            if (ulong.TryParse(text, out var parsed))
            {
                result = parsed;
            }
        }

        return result;
    }

    /// <summary>
    /// The token is honored only while waiting for the semaphore. Boot is checked before shutdown,
    /// and the finally block releases the semaphore even if a check throws.
    /// </summary>
    private async Task HandleDeemEnabled(CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            await InsertMachineBootEvent();
            await InsertMachineShutdownEvent();
        }
        finally
        {
            semaphore.Release();
        }
    }
}
