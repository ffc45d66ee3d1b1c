/*
 * Extension method that registers the agent's storage, native bridge, remote-config watcher and
 * data sources in the dependency injection container. Every registration here is a singleton, so
 * each implementation has one instance for the container's lifetime. The fourteen data sources are
 * all registered under IDataSource, so a consumer that takes IEnumerable<IDataSource> receives all
 * of them in registration order.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.Store;
using EvteTo.Deem.MacOS.DataSource;
using EvteTo.Deem.MacOS.NativeWrappers;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;

namespace EvteTo.Deem.MacOS.Bootstrap;

[ExcludeFromCodeCoverage]
public static class DataSourceConfig
{
    public static void ConfigureDataSources(this IServiceCollection services)
    {
        //Datastore
        services.AddSingleton<IDataStore, SqliteDataStore>();

        //Native
        services.AddSingleton<IMacOSNativeLib, MacOSNativeLib>();
        // The main loop and the event hooks are shared singletons. UserEventsDataSource subscribes
        // to the hooks, and its StopAsync exits and disposes this shared main loop.
        services.AddSingleton<INativeMainLoopApi, NativeMainLoop>();
        services.AddSingleton<INativeEventHooks, NativeEventHooks>();

        //Remote config
        services.AddSingleton<IDeemRemoteConfigWatcher, DeemRemoteConfigWatcher>();

        //Data sources
        services.AddSingleton<IDataSource, UserEventsDataSource>();
        services.AddSingleton<IDataSource, ProcessEventsDataSource>();
        services.AddSingleton<IDataSource, DevicePerfEventsDataSource>();
        services.AddSingleton<IDataSource, AppChangeEventsDataSource>();
        services.AddSingleton<IDataSource, AppCrashEventsDataSource>();
        services.AddSingleton<IDataSource, SystemCrashEventsDataSource>();
        services.AddSingleton<IDataSource, UnexpectedShutdownEventsDataSource>();
        services.AddSingleton<IDataSource, AppHangEventsDataSource>();
        services.AddSingleton<IDataSource, AssetEventsDataSource>();
        services.AddSingleton<IDataSource, SystemUpdateEventsDataSource>();
        services.AddSingleton<IDataSource, ServiceEventsDataSource>();
        services.AddSingleton<IDataSource, ResourceConsumerEventsDataSource>();
        services.AddSingleton<IDataSource, NetworkEventsDataSource>();
        // Resolving a single IDataSource, rather than the enumerable, returns this last
        // registration.
        services.AddSingleton<IDataSource, AppUnresponsiveEventsDataSource>();
    }
}
