/*
 * Bridges a native macOS event library to managed subscribers. Each kind of native event has a
 * managed callback delegate that is handed to the library's register function. That callback
 * converts the native struct with FromNative and raises a private event. All kinds are registered
 * and unregistered together, guarded by a semaphore and a flag. The constructor, the deem status
 * change event and Dispose drive these calls. In mixed mode only the user, process, device
 * performance, system crash, system update and service kinds are registered, and consumers attach
 * through Add and Remove methods that work whether or not the native side is registered.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;

namespace EvteTo.Deem.MacOS.NativeWrappers;

/// <summary>
/// Implements IDisposable so the native callbacks are unregistered and the status subscription is
/// dropped before the object goes away; the finalizer covers instances that are never disposed.
/// </summary>
public class NativeEventHooks : INativeEventHooks, IDisposable
{
    // Interfaces to be used by the native macos library
    private delegate void AppChangeEventsCallback(ref AppChangeEventData eventData);

    private delegate void AppCrashEventsCallback(ref AppCrashEventData eventData);

    private delegate void AppHangEventsCallback(ref AppHangEventData eventData);

    private delegate void AppUnresponsiveEventsCallback(ref AppUnresponsiveEventData eventData);

    private delegate void AssetEventsCallback(ref AssetEventData eventData);

    private delegate void DevicePerfEventsCallback(ref DevicePerfEventData eventData);

    private delegate void NetworkAdapterEventsCallback(ref NetworkAdapterData eventData);

    private delegate void NetworkEventsCallback(ref NetEventL2Data eventData);

    private delegate void ProcessEventsCallback(ref ProcessEventData eventData);

    /// <summary>
    /// Register delegates describe native entry points with the cdecl convention; LPStr passes the
    /// cache directory as a null-terminated char string and U4 passes each interval as an unsigned
    /// 32-bit value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppChangeEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] AppChangeEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppCrashEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] AppCrashEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppHangEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] AppHangEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    /// <summary>
    /// Unlike the app change, app crash and app hang registrations, this one, the asset one and the
    /// device perf one take no cache directory, only an interval.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppUnresponsiveEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] AppUnresponsiveEventsCallback callback,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAssetEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] AssetEventsCallback callback,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterDevicePerfEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] DevicePerfEventsCallback callback,
        [MarshalAs(UnmanagedType.U4)] uint samplingInterval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterNetEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] NetworkAdapterEventsCallback adapterCallback,
        [MarshalAs(UnmanagedType.FunctionPtr)] NetworkEventsCallback networkCallback,
        [MarshalAs(UnmanagedType.R8)] double refreshInterval,
        [MarshalAs(UnmanagedType.R8)] double statsInterval,
        [MarshalAs(UnmanagedType.R8)] double connectionDelay,
        [MarshalAs(UnmanagedType.R8)] double statsDelay);

    /// <summary>
    /// Process and user registration take only the callback, with no interval and no cache
    /// directory.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterProcessEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] ProcessEventsCallback callback);

    /// <summary>
    /// Resource consumer registration takes two separate intervals, one for sampling and one for
    /// forwarding, in that order.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterResourceConsumerEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] ResourceConsumerEventsCallback callback,
        [MarshalAs(UnmanagedType.U4)] uint samplingInterval,
        [MarshalAs(UnmanagedType.U4)] uint forwardingInterval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterServiceEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] ServiceEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterSystemCrashEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] SystemCrashEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterSystemUpdateEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] SystemUpdateEventsCallback callback,
        [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
        [MarshalAs(UnmanagedType.U4)] uint interval);


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterUserEventsCallbackDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] UserEventsCallback callback);

    private delegate void ResourceConsumerEventsCallback(ref ResourceConsumerEventData eventData);

    private delegate void ServiceEventsCallback(ref ServiceEventData eventData);

    private delegate void SystemCrashEventsCallback(ref SystemCrashEventData eventData);

    private delegate void SystemUpdateEventsCallback(ref SystemUpdateEventData eventData);

    /// <summary>
    /// Unregister entry points take no arguments, so nothing in the call says which callback to
    /// drop; this class keeps at most one registration per kind.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppChangeEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppCrashEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppHangEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppUnresponsiveEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAssetEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterDevicePerfEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterNetEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterProcessEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterResourceConsumerEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterServiceEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterSystemCrashEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterSystemUpdateEventsCallbackDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterUserEventsCallbackDelegate();

    private delegate void UserEventsCallback(ref UserEventData eventData);

    /// <summary>
    /// Source of native entry points; every register and unregister call looks its delegate up here
    /// by exported name each time, with no caching in this class.
    /// </summary>
    private readonly IMacOSNativeLib _macOSNativeLib;

    // Variables to manage lifetime cycle of callbacks to the native library
    private readonly NativeCacheOptions _nativeCacheOptions;
    /// <summary>
    /// Read by both RegisterCallbacks and UnRegisterCallbacks, so the same flag decides which kinds
    /// are registered and which are unregistered, and the two sets match as long as it stays
    /// unchanged.
    /// </summary>
    private readonly MixedModeOptions _mixedModeOptions;
    /// <summary>
    /// Supplies the interval values passed to each register call.
    /// </summary>
    private readonly NativeEventSamplingFrequencies nativeEventSamplingFrequencies;
    /// <summary>
    /// Binary semaphore around RegisterCallbacks and UnRegisterCallbacks, so two callers cannot
    /// both read the same _isRegisteredForEvents value and register or unregister twice.
    /// </summary>
    private readonly SemaphoreSlim _eventRegistrationLock = new(1, 1);
    private readonly IDeemConfigProvider _deemConfigProvider;
    /// <summary>
    /// Kept in a field so Dispose can remove the exact delegate instance that was added; a new
    /// lambda would not match and the subscription would remain.
    /// </summary>
    private readonly EventHandler<bool> _deemStatusChangedHandler;
    /// <summary>
    /// The hook fields hold the delegate instances passed to native code for the whole lifetime of
    /// this object; if these delegates were collected, the function pointers kept by the native
    /// library would no longer be valid.
    /// </summary>
    private readonly UserEventsCallback _userEventsHook;
    private readonly ProcessEventsCallback _processEventsHook;
    private readonly DevicePerfEventsCallback _devicePerfEventsHook;
    private readonly AppChangeEventsCallback _appChangeEventsHook;
    private readonly AppCrashEventsCallback _appCrashEventsHook;
    private readonly SystemCrashEventsCallback _systemCrashEventsHook;
    private readonly AppHangEventsCallback _appHangEventsHook;
    private readonly AssetEventsCallback _assetEventsHook;
    private readonly SystemUpdateEventsCallback _systemUpdateEventsHook;
    private readonly ServiceEventsCallback _serviceEventsHook;
    private readonly ResourceConsumerEventsCallback _resourceConsumerEventsHook;
    private readonly NetworkAdapterEventsCallback _networkAdapterEventsHook;
    private readonly NetworkEventsCallback _networkEventsHook;
    private readonly AppUnresponsiveEventsCallback _appUnresponsiveEventsHook;
    /// <summary>
    /// True between a completed RegisterCallbacks and the next UnRegisterCallbacks; it is only read
    /// or written while _eventRegistrationLock is held.
    /// </summary>
    private bool _isRegisteredForEvents;
    public NativeEventHooks(
        IOptions<NativeEventSamplingFrequencies> samplingFrequencies,
        IOptions<NativeCacheOptions> cacheOptions,
        IOptions<MixedModeOptions> mixedModeOptions,
        IMacOSNativeLib macOSNativeLib,
        IDeemConfigProvider deemConfigProvider)
    {
        // Options are captured once here and used for every later registration.
        nativeEventSamplingFrequencies = samplingFrequencies.Value;
        _macOSNativeLib = macOSNativeLib;
        _nativeCacheOptions = cacheOptions.Value;
        _mixedModeOptions = mixedModeOptions.Value;
        // Subscribe to the deem status change event, until Dispose
        _deemConfigProvider = deemConfigProvider;
        // The sender is ignored; only the enabled value is forwarded.
        _deemStatusChangedHandler = (_, enabled) => HandleDeemStatusChange(enabled);
        deemConfigProvider.DeemStatusChanged += _deemStatusChangedHandler;

        // Hooks are created before the RegisterCallbacks call below, because that call hands these
        // fields to the native library and they must not be null then.
        _userEventsHook = OnUserEvent;
        _processEventsHook = OnProcessEvent;
        _devicePerfEventsHook = OnDevicePerfEvent;
        _appChangeEventsHook = OnAppChangeEvent;
        _appCrashEventsHook = OnAppCrashEvent;
        _systemCrashEventsHook = OnSystemCrashEvent;
        _appHangEventsHook = OnAppHangEvent;
        _assetEventsHook = OnAssetEvent;
        _systemUpdateEventsHook = OnSystemUpdateEvent;
        _serviceEventsHook = OnServiceEvent;
        _resourceConsumerEventsHook = OnResourceConsumerEvent;
        _networkAdapterEventsHook = OnNetworkAdapterEvent;
        _networkEventsHook = OnNetworkEvent;
        _appUnresponsiveEventsHook = OnAppUnresponsiveEvent;
        // If deem is already enabled, native callbacks are registered at once; otherwise
        // registration waits for a DeemStatusChanged event with enabled set to true.
        if (deemConfigProvider.DeemEnabled)
        {
            RegisterCallbacks();
        }
    }

    /// <summary>
    /// Finalizer path for instances that were never disposed; it runs the same unsubscribe and
    /// unregister steps as Dispose.
    /// </summary>
    ~NativeEventHooks() => Dispose(false);

    /// <summary>
    /// Private events raised from the native callbacks; code outside this class reaches them only
    /// through the Add and Remove methods below.
    /// </summary>
    private event EventHandler<UserEvent>? UserEventsHandler;
    private event EventHandler<ProcessEvent>? ProcessEventHandler;
    private event EventHandler<DevicePerfEvent>? DevicePerfEventHandler;
    private event EventHandler<AppChangeEvent>? AppChangeEventHandler;
    private event EventHandler<AppCrashEvent>? AppCrashEventHandler;
    private event EventHandler<SystemCrashEvent>? SystemCrashEventHandler;
    private event EventHandler<AppHangEvent>? AppHangEventHandler;
    private event EventHandler<AssetEvent>? AssetEventHandler;
    private event EventHandler<SystemUpdateEvent>? SystemUpdateEventHandler;
    private event EventHandler<ServiceEvent>? ServiceEventHandler;
    private event EventHandler<ResourceConsumerEvent>? ResourceConsumerEventHandler;
    private event EventHandler<NetworkAdapterEvent>? NetworkAdapterEventHandler;
    private event EventHandler<NetworkEvent>? NetworkEventHandler;
    private event EventHandler<AppUnresponsiveEvent>? AppUnresponsiveEventHandler;

    /// <summary>
    /// A second call removes a handler that is already gone, which changes nothing, and
    /// UnRegisterCallbacks returns early because the flag is already false.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);

        // Ensure we don't call the destructor unless we have to
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Subscribing only adds a managed handler and does not touch the native library; events arrive
    /// only while the native callbacks are registered.
    /// </summary>
    public void AddUserEventHandler(EventHandler<UserEvent> handler)
    {
        UserEventsHandler += handler;
    }

    /// <summary>
    /// Removing a handler that was never added leaves the event unchanged.
    /// </summary>
    public void RemoveUserEventHandler(EventHandler<UserEvent> handler)
    {
        UserEventsHandler -= handler;
    }

    public void AddProcessEventHandler(EventHandler<ProcessEvent> handler)
    {
        ProcessEventHandler += handler;
    }

    public void RemoveProcessEventHandler(EventHandler<ProcessEvent> handler)
    {
        ProcessEventHandler -= handler;
    }

    /// <summary>
    /// Device perf events are registered in every mode, using the MacOSPerfCounters interval.
    /// </summary>
    public void AddDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler)
    {
        DevicePerfEventHandler += handler;
    }

    public void RemoveDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler)
    {
        DevicePerfEventHandler -= handler;
    }

    /// <summary>
    /// App change events are registered only when mixed mode is off, so handlers added here receive
    /// nothing in mixed mode.
    /// </summary>
    public void AddAppChangeEventHandler(EventHandler<AppChangeEvent> handler)
    {
        AppChangeEventHandler += handler;
    }

    public void RemoveAppChangeEventHandler(EventHandler<AppChangeEvent> handler)
    {
        AppChangeEventHandler -= handler;
    }

    /// <summary>
    /// Adapter and network handlers are both fed by the single registerNetEventsCallback
    /// registration, so they start and stop together, and neither fires in mixed mode.
    /// </summary>
    public void AddNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler)
    {
        NetworkAdapterEventHandler += handler;
    }

    public void RemoveNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler)
    {
        NetworkAdapterEventHandler -= handler;
    }

    public void AddNetworkEventHandler(EventHandler<NetworkEvent> handler)
    {
        NetworkEventHandler += handler;
    }

    public void RemoveNetworkEventHandler(EventHandler<NetworkEvent> handler)
    {
        NetworkEventHandler -= handler;
    }

    /// <summary>
    /// App crash events, like app hang, asset, resource consumer and app unresponsive events, are
    /// registered only when mixed mode is off.
    /// </summary>
    public void AddAppCrashEventHandler(EventHandler<AppCrashEvent> handler)
    {
        AppCrashEventHandler += handler;
    }

    public void RemoveAppCrashEventHandler(EventHandler<AppCrashEvent> handler)
    {
        AppCrashEventHandler -= handler;
    }

    /// <summary>
    /// System crash events are registered in every mode.
    /// </summary>
    public void AddSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler)
    {
        SystemCrashEventHandler += handler;
    }

    public void RemoveSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler)
    {
        SystemCrashEventHandler -= handler;
    }

    public void AddAppHangEventHandler(EventHandler<AppHangEvent> handler)
    {
        AppHangEventHandler += handler;
    }

    public void RemoveAppHangEventHandler(EventHandler<AppHangEvent> handler)
    {
        AppHangEventHandler -= handler;
    }

    public void AddAssetEventHandler(EventHandler<AssetEvent> handler)
    {
        AssetEventHandler += handler;
    }

    public void RemoveAssetEventHandler(EventHandler<AssetEvent> handler)
    {
        AssetEventHandler -= handler;
    }

    public void AddSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler)
    {
        SystemUpdateEventHandler += handler;
    }

    public void RemoveSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler)
    {
        SystemUpdateEventHandler -= handler;
    }

    public void AddServiceEventHandler(EventHandler<ServiceEvent> handler)
    {
        ServiceEventHandler += handler;
    }

    public void RemoveServiceEventHandler(EventHandler<ServiceEvent> handler)
    {
        ServiceEventHandler -= handler;
    }


    public void AddResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler)
    {
        ResourceConsumerEventHandler += handler;
    }

    public void RemoveResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler)
    {
        ResourceConsumerEventHandler -= handler;
    }

    public void AddAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler)
    {
        AppUnresponsiveEventHandler += handler;
    }

    public void RemoveAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler)
    {
        AppUnresponsiveEventHandler -= handler;
    }

    /// <summary>
    /// The disposing flag is not consulted; both paths first unsubscribe from status changes, so
    /// later notifications no longer reach HandleDeemStatusChange, and then unregister the native
    /// callbacks.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        _deemConfigProvider.DeemStatusChanged -= _deemStatusChangedHandler;
        UnRegisterCallbacks();
    }

    /// <summary>
    /// Called only from RegisterCallbacks while the lock is held and mixed mode is off; passes the
    /// shared cache path along with the app change interval.
    /// </summary>
    private void RegisterAppChangeEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterAppChangeEventsCallbackDelegate>(
            "registerAppChangeEventsCallback");
        closure(_appChangeEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.AppChangeCounters);
    }

    private void UnregisterAppChangeEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterAppChangeEventsCallbackDelegate>(
            "unregisterAppChangeEventsCallback");
        closure();
    }

    /// <summary>
    /// Asset registration passes just the hook and its interval.
    /// </summary>
    private void RegisterAssetEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterAssetEventsCallbackDelegate>(
            "registerAssetEventsCallback");
        closure(_assetEventsHook, nativeEventSamplingFrequencies.AssetInfoCounters);
    }

    private void UnregisterAssetEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterAssetEventsCallbackDelegate>(
            "unregisterAssetEventsCallback");
        closure();
    }

    /// <summary>
    /// Passes the snapshot interval as the sampling interval and the forwarding interval second,
    /// matching the order of the delegate parameters.
    /// </summary>
    private void RegisterResourceConsumerEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterResourceConsumerEventsCallbackDelegate>(
            "registerResourceConsumerEventsCallback");
        closure(_resourceConsumerEventsHook, nativeEventSamplingFrequencies.ResourceConsumerSnapshotCounters,
            nativeEventSamplingFrequencies.ResourceConsumerForwardingCounters);
    }

    private void UnregisterResourceConsumerEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterResourceConsumerEventsCallbackDelegate>(
            "unregisterResourceConsumerEventsCallback");
        closure();
    }

    private void RegisterNetworkEvents()
    {
        var closure =
            _macOSNativeLib.GetDelegateNamed<RegisterNetEventsCallbackDelegate>("registerNetEventsCallback");
        // Both network hooks go into one call; the refresh and statistics counters become the
        // refresh and stats intervals, and the two constants fill the connection and stats delay
        // parameters.
        closure(
            _networkAdapterEventsHook,
            _networkEventsHook,
            Convert.ToDouble(nativeEventSamplingFrequencies.NetworkRefreshCounters),
            Convert.ToDouble(nativeEventSamplingFrequencies.NetworkStatisticCounters),
            DefaultConnectionDelay,
            DefaultStatDelay);
    }

    /// <summary>
    /// The only unregister counterpart for the combined adapter and network registration made by
    /// RegisterNetworkEvents.
    /// </summary>
    private void UnregisterNetworkEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterNetEventsCallbackDelegate>(
            "unregisterNetEventsCallback");
        closure();
    }

    /// <summary>
    /// App unresponsive registration takes an interval but no cache directory.
    /// </summary>
    private void RegisterAppUnresponsiveEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterAppUnresponsiveEventsCallbackDelegate>(
            "registerAppUnresponsiveEventsCallback");
        closure(_appUnresponsiveEventsHook, nativeEventSamplingFrequencies.AppUnresponsiveCounters);
    }

    private void UnregisterAppUnresponsiveEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterAppUnresponsiveEventsCallbackDelegate>(
            "unregisterAppUnresponsiveEventsCallback");
        closure();
    }

    /// <summary>
    /// Passes the shared cache path and the app crash interval along with the hook.
    /// </summary>
    private void RegisterAppCrashEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterAppCrashEventsCallbackDelegate>(
            "registerAppCrashEventsCallback");
        closure(_appCrashEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.AppCrashCounters);
    }

    private void UnregisterAppCrashEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterAppCrashEventsCallbackDelegate>(
            "unregisterAppCrashEventsCallback");
        closure();
    }

    /// <summary>
    /// Passes the shared cache path and the app hang interval along with the hook.
    /// </summary>
    private void RegisterAppHangEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<RegisterAppHangEventsCallbackDelegate>(
            "registerAppHangEventsCallback");
        closure(_appHangEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.AppHangCounters);
    }

    private void UnregisterAppHangEvents()
    {
        var closure = _macOSNativeLib.GetDelegateNamed<UnregisterAppHangEventsCallbackDelegate>(
            "unregisterAppHangEventsCallback");
        closure();
    }

    /// <summary>
    /// Registers all native kinds once; repeated calls while already registered return without
    /// touching the native library.
    /// </summary>
    private void RegisterCallbacks()
    {
        _eventRegistrationLock.Wait();
        if (_isRegisteredForEvents)
        {
            // Released before the early return so that the next caller is not blocked forever.
            _eventRegistrationLock.Release();
            return;
        }

        // These six kinds are registered in every mode; system crash, system update and service
        // registration share the same cache path.
        var userEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterUserEventsCallbackDelegate>(
            "registerUserEventsCallback");
        userEventClosure(_userEventsHook);
        
        var procEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterProcessEventsCallbackDelegate>(
            "registerProcessEventsCallback");
        procEventClosure(_processEventsHook);

        var perfEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterDevicePerfEventsCallbackDelegate>(
            "registerDevicePerfEventsCallback");
        perfEventClosure(_devicePerfEventsHook, nativeEventSamplingFrequencies.MacOSPerfCounters);

        var systemCrashEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterSystemCrashEventsCallbackDelegate>(
            "registerSystemCrashEventsCallback");
        systemCrashEventClosure(_systemCrashEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.SystemCrashCounters);

        var systemUpdateEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterSystemUpdateEventsCallbackDelegate>(
            "registerSystemUpdateEventsCallback");
        systemUpdateEventClosure(_systemUpdateEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.SystemUpdateCounters);

        var serviceEventClosure = _macOSNativeLib.GetDelegateNamed<RegisterServiceEventsCallbackDelegate>(
            "registerServiceEventsCallback");
        serviceEventClosure(_serviceEventsHook, _nativeCacheOptions.Path, nativeEventSamplingFrequencies.ServiceChangeCounters);

        // In mixed mode the remaining seven register calls, covering eight event types, are
        // skipped, so handlers for those types never fire.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
            RegisterResourceConsumerEvents();
            RegisterAppChangeEvents();
            RegisterAppHangEvents();
            RegisterAppCrashEvents();
            RegisterAppUnresponsiveEvents();
            RegisterAssetEvents();
            RegisterNetworkEvents();
        }

        // The flag is set only after every register call has returned, so UnRegisterCallbacks sees
        // it true only once the full set was registered.
        _isRegisteredForEvents = true;
        _eventRegistrationLock.Release();
    }

    /// <summary>
    /// Mirrors RegisterCallbacks: it does nothing unless registered, then unregisters the same
    /// kinds, chosen by the same mixed mode flag.
    /// </summary>
    private void UnRegisterCallbacks()
    {
        _eventRegistrationLock.Wait();
        if (!_isRegisteredForEvents)
        {
            // Released before the early return, as in RegisterCallbacks, so a disable before any
            // registration does not hold the lock.
            _eventRegistrationLock.Release();
            return;
        }

        var userEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterUserEventsCallbackDelegate>(
            "unregisterUserEventsCallback");
        userEventClosure();
        
        var procEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterProcessEventsCallbackDelegate>(
            "unregisterProcessEventsCallback");
        procEventClosure();

        var perfEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterDevicePerfEventsCallbackDelegate>(
            "unregisterDevicePerfEventsCallback");
        perfEventClosure();

        var systemCrashEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterSystemCrashEventsCallbackDelegate>(
            "unregisterSystemCrashEventsCallback");
        systemCrashEventClosure();

        var systemUpdateEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterSystemUpdateEventsCallbackDelegate>(
            "unregisterSystemUpdateEventsCallback");
        systemUpdateEventClosure();

        var serviceEventClosure = _macOSNativeLib.GetDelegateNamed<UnregisterServiceEventsCallbackDelegate>(
            "unregisterServiceEventsCallback");
        serviceEventClosure();

        // Same mixed mode test as in RegisterCallbacks, so kinds that were never registered are
        // not unregistered.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
            UnregisterResourceConsumerEvents();
            UnregisterAppChangeEvents();
            UnregisterAppCrashEvents();
            UnregisterAppHangEvents();
            UnregisterAppUnresponsiveEvents();
            UnregisterAssetEvents();
            UnregisterNetworkEvents();
        }

        // Clearing the flag lets a later enable notification register again.
        _isRegisteredForEvents = false;
        _eventRegistrationLock.Release();
    }

    /// <summary>
    ///     React to deem enable or disable events by registering or unregistering the callbacks for the native events
    /// </summary>
    /// <param name="enabled"> if true register the callbacks to listen to native events else unregister</param>
    private void HandleDeemStatusChange(bool enabled)
    {
        // Both branches go through the locked methods, so repeated enable or repeated disable
        // notifications are absorbed by the flag check.
        if (enabled)
        {
            RegisterCallbacks();
        }
        else
        {
            UnRegisterCallbacks();
        }
    }

    /// <summary>
    /// Runs synchronously inside the native callback; when no handler is attached, the
    /// null-conditional call skips Invoke, FromNative is never evaluated and the native data is not
    /// converted.
    /// </summary>
    private void OnUserEvent(ref UserEventData eventData)
    {
        UserEventsHandler?.Invoke(this, UserEvent.FromNative(eventData));
    }
    
    /// <summary>
    /// Same pattern as OnUserEvent: convert with FromNative, then raise the event with this
    /// instance as sender.
    /// </summary>
    private void OnProcessEvent(ref ProcessEventData eventData)
    {
        ProcessEventHandler?.Invoke(this, ProcessEvent.FromNative(eventData));
    }

    private void OnDevicePerfEvent(ref DevicePerfEventData eventData)
    {
        DevicePerfEventHandler?.Invoke(this, DevicePerfEvent.FromNative(eventData));
    }

    private void OnAppChangeEvent(ref AppChangeEventData eventData)
    {
        AppChangeEventHandler?.Invoke(this, AppChangeEvent.FromNative(eventData));
    }

    private void OnAppCrashEvent(ref AppCrashEventData eventData)
    {
        AppCrashEventHandler?.Invoke(this, AppCrashEvent.FromNative(eventData));
    }

    private void OnSystemCrashEvent(ref SystemCrashEventData eventData)
    {
        SystemCrashEventHandler?.Invoke(this, SystemCrashEvent.FromNative(eventData));
    }

    private void OnAppHangEvent(ref AppHangEventData eventData)
    {
        AppHangEventHandler?.Invoke(this, AppHangEvent.FromNative(eventData));
    }

    private void OnAssetEvent(ref AssetEventData eventData)
    {
        AssetEventHandler?.Invoke(this, AssetEvent.FromNative(eventData));
    }

    private void OnSystemUpdateEvent(ref SystemUpdateEventData eventData)
    {
        SystemUpdateEventHandler?.Invoke(this, SystemUpdateEvent.FromNative(eventData));
    }

    private void OnServiceEvent(ref ServiceEventData eventData)
    {
        ServiceEventHandler?.Invoke(this, ServiceEvent.FromNative(eventData));
    }

    /// <summary>
    /// Raised at the forwarding interval given at registration, and only when mixed mode is off.
    /// </summary>
    private void OnResourceConsumerEvent(ref ResourceConsumerEventData eventData)
    {
        ResourceConsumerEventHandler?.Invoke(this, ResourceConsumerEvent.FromNative(eventData));
    }

    /// <summary>
    /// Adapter half of the combined network registration.
    /// </summary>
    private void OnNetworkAdapterEvent(ref NetworkAdapterData eventData)
    {
        NetworkAdapterEventHandler?.Invoke(this, NetworkAdapterEvent.FromNative(eventData));
    }

    /// <summary>
    /// Network half of the same registration; it shares its lifetime with the adapter callback.
    /// </summary>
    private void OnNetworkEvent(ref NetEventL2Data eventData)
    {
        NetworkEventHandler?.Invoke(this, NetworkEvent.FromNative(eventData));
    }

    private void OnAppUnresponsiveEvent(ref AppUnresponsiveEventData eventData)
    {
        // Only registered when mixed mode is off, like the other app-level kinds.
        AppUnresponsiveEventHandler?.Invoke(this, AppUnresponsiveEvent.FromNative(eventData));
    }

    #region Constants

    /// <summary>
    /// Fixed connection and statistics delays passed to registerNetEventsCallback; unlike the other
    /// intervals they do not come from options.
    /// </summary>
    private const double DefaultConnectionDelay = 5;
    private const double DefaultStatDelay = 1;

    #endregion
}
