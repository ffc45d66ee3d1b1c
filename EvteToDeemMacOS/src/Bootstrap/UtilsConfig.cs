/*
 * Extension method that registers utility services as singletons. These cover sysctl and version
 * access, event decoration attributes, device event time logging, configuration, native log
 * collection, mixed-mode control and disablement monitoring.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.Logging;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Utils;
using EvteTo.Deem.MacOS.NativeWrappers;
using EvteTo.Deem.MacOS.Utils;

namespace EvteTo.Deem.MacOS.Bootstrap;

[ExcludeFromCodeCoverage]
public static class UtilsConfig
{
    public static void ConfigureUtils(this IServiceCollection services)
    {
        services.AddSingleton<ISysctl, Sysctl>();
        services.AddSingleton<IVersionUtils, DeemVersionUtils>();
        services.AddSingleton<IEventDecorationAttributesGetter, EventDecorationAttributesGetter>();
        services.AddSingleton<IDeviceEventsTimeLog, DeviceEventsTimeLog>();
        // NativeLogger is exposed only through Serilog's sink interface ILogEventSink, so it is
        // resolved as a log sink rather than under its own type.
        services.AddSingleton<ILogEventSink, NativeLogger>();
        services.AddSingleton<IDeemConfigProvider, DeemConfigProvider>();
        services.AddSingleton<ILibMacOSNativeLogsCollector, LibMacOSNativeLogsCollector>();
        services.AddSingleton<IMixedModeController, MixedModeController>();
        services.AddSingleton<IDeemDisablementMonitor, DeemDisablementMonitor>();
    }
}
