/*
 * Declares the contracts between the agent and the macOS native layer. INativeEventHooks exposes
 * paired add and remove methods for each event category, so a subscriber detaches by passing the
 * same handler it attached. INativeMainLoopApi sets up and exits the run loop, while the event
 * source interfaces raise user and process events. Every interface here except the hooks is
 * disposable or, for the log collectors, a module. The two log collector interfaces add no members
 * of their own and only mark modules that forward native library logs.
 */
#region

using EvteTo.Deem.Common;

#endregion

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <summary>
///     Search for the "MainRunLoop" class.
/// </summary>
public interface INativeEventHooks
{
    /// <summary>
    /// Each Remove method is the counterpart of the Add above it and needs the same delegate
    /// instance to detach it.
    /// </summary>
    public void AddUserEventHandler(EventHandler<UserEvent> handler);
    public void RemoveUserEventHandler(EventHandler<UserEvent> handler);

    public void AddProcessEventHandler(EventHandler<ProcessEvent> handler);
    public void RemoveProcessEventHandler(EventHandler<ProcessEvent> handler);

    public void AddDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler);
    public void RemoveDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler);

    public void AddAppChangeEventHandler(EventHandler<AppChangeEvent> handler);
    public void RemoveAppChangeEventHandler(EventHandler<AppChangeEvent> handler);

    public void AddAppCrashEventHandler(EventHandler<AppCrashEvent> handler);
    public void RemoveAppCrashEventHandler(EventHandler<AppCrashEvent> handler);

    public void AddSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler);
    public void RemoveSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler);

    public void AddAppHangEventHandler(EventHandler<AppHangEvent> handler);
    public void RemoveAppHangEventHandler(EventHandler<AppHangEvent> handler);

    public void AddAssetEventHandler(EventHandler<AssetEvent> handler);
    public void RemoveAssetEventHandler(EventHandler<AssetEvent> handler);

    public void AddSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler);
    public void RemoveSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler);

    public void AddServiceEventHandler(EventHandler<ServiceEvent> handler);
    public void RemoveServiceEventHandler(EventHandler<ServiceEvent> handler);

    public void AddResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler);
    public void RemoveResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler);

    public void AddNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler);
    public void RemoveNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler);

    public void AddNetworkEventHandler(EventHandler<NetworkEvent> handler);
    public void RemoveNetworkEventHandler(EventHandler<NetworkEvent> handler);

    public void AddAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler);
    public void RemoveAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler);
}

/// <summary>
/// The expected order is InitMainLoop once, then ExitMainLoop; the interface is also IDisposable,
/// so its owner must dispose it as well.
/// </summary>
public interface INativeMainLoopApi : IDisposable
{
    /// <summary>
    ///     Called once to set up our Run Loop.
    /// </summary>
    public void InitMainLoop();

    /// <summary>
    ///     Called to exit our Run Loop.
    /// </summary>
    public void ExitMainLoop();
}

/// <summary>
/// Subscribers attach to UserEventReceived, and the source is disposable, so its owner disposes it
/// when done.
/// </summary>
public interface INativeUserEventSource : IDisposable
{
    /// <summary>
    /// Raised for each native user event.
    /// </summary>
    public event EventHandler<UserEvent> UserEventReceived;
}

public interface INativeProcessEventSource : IDisposable
{
    /// <summary>
    /// Carries process events in the same way that UserEventReceived carries user events.
    /// </summary>
    public event EventHandler<ProcessEvent> ProcessEventReceived;
}

/// <summary>
/// Passes the log lines of libMacOSNative to the agent's log while started.
/// </summary>
public interface ILibMacOSNativeLogsCollector : IDeemModule
{
}

/// <summary>
/// Passes the log lines of libOsqueryDataSource to the agent's log while started.
/// </summary>
public interface ILibOsqueryDataSourceLogsCollector : IDeemModule
{
}
