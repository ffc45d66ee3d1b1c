/*
 * Extension method that registers the hub client, the UEM client and the event-forwarding
 * pipeline: decorator, processor, formatter, persistent queue, Intelligence client, forwarder and
 * router. Most services are singletons. The hub transport and the formatter are transient, so each
 * resolution gets a new instance.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.Targets.Intelligence;
using EvteTo.Deem.Common.UemClient;
using EvteTo.Deem.MacOS.HubClient;

namespace EvteTo.Deem.MacOS.Bootstrap;

[ExcludeFromCodeCoverage]
public static class DataTargetConfig
{
    public static void ConfigureDataTargets(this IServiceCollection services)
    {
        //HubClient
        services.AddTransient<IHubTransport, HubTransport>();
        services.AddSingleton<IHubClient, HubClient.HubClient>();

        //UemClient
        services.AddHttpClient<UemClient>();
        services.AddSingleton<IIntelligenceAuthTokenProvider, UemClient>();

        //Targets
        services.AddSingleton<IEventDecorator, EventDecorator>();
        services.AddSingleton<IEventProcessor, DefaultEventProcessor>();
        services.AddTransient<ITargetFormatter, IntelligenceFormatter>();
        services.AddSingleton<ITargetQueue, PersistentTargetQueue>();
        services.AddHttpClient<IntelligenceClient>();
        // IntelligenceClient is registered under its own type and also under IEventProxy and
        // IDeemRemoteConfigProvider.
        services.AddSingleton<IntelligenceClient>();
        services.AddSingleton<IEventProxy, IntelligenceClient>();
        services.AddSingleton<IDeemRemoteConfigProvider, IntelligenceClient>();
        services.AddSingleton<IDataTarget, Forwarder>();
        services.AddSingleton<IEventRouter, EventRouter>();
    }
}
