using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Logging;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.MacOS;
using EvteTo.Deem.MacOS.Bootstrap;

// appsettings.json is read from beside the agent; the environment and the command line override it.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddDeemAgent(builder.Configuration);
builder.Build().Run();

namespace EvteTo.Deem.MacOS
{
    public static class DeemAgent
    {
        /// <summary>
        /// Registers the whole agent: its parts, its options bound from the sections named after
        /// their classes, Serilog with the console and the native sink, and the service that starts
        /// and stops the modules.
        /// </summary>
        public static IServiceCollection AddDeemAgent(this IServiceCollection services, IConfiguration configuration)
        {
            services.ConfigureUtils();
            services.ConfigureDataSources();
            services.ConfigureDataTargets();

            services.Configure<NativeCacheOptions>(configuration.GetSection(nameof(NativeCacheOptions)));
            services.Configure<DataStoreOptions>(configuration.GetSection(nameof(DataStoreOptions)));
            services.Configure<IntelligenceOptions>(configuration.GetSection(nameof(IntelligenceOptions)));
            services.Configure<MixedModeOptions>(configuration.GetSection(nameof(MixedModeOptions)));
            services.Configure<ForwarderOptions>(configuration.GetSection(nameof(ForwarderOptions)));
            services.Configure<NativeEventSamplingFrequencies>(configuration.GetSection(nameof(NativeEventSamplingFrequencies)));
            services.Configure<UdsCommunicationSettings>(configuration.GetSection(nameof(UdsCommunicationSettings)));
            services.Configure<DeemDisablementOptions>(configuration.GetSection(nameof(DeemDisablementOptions)));
            var hubSettings = configuration.GetSection(nameof(HubSettings));
            if (hubSettings.Exists())
            {
                services.Configure<HubSettings>(hubSettings);
            }

            services.AddSerilog((provider, loggerConfiguration) =>
            {
                // The native sink that the configuration names is the NativeLogger registered here.
                LoggerConfigurationExtension.NativeLoggerInstance = (NativeLogger)provider.GetRequiredService<ILogEventSink>();
                loggerConfiguration.ReadFrom.Configuration(configuration);
            });

            services.AddHostedService<DeemAgentService>();
            return services;
        }
    }
}
