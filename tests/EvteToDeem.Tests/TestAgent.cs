using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using DeemServices;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.MacOS;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteToDeem.Tests;

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<StandIns>
{
}

/// <summary>
/// The stand-ins of stubs/DeemServices, shared by the tests: a hub whose settings name this device
/// as corporate owned, and the device-services and analytics routes.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    public const string Hmac = "hmac-secret";
    public const string Udid = "UDID-1234";

    public DeemServicesHost Host { get; private set; }
    public X509Certificate2 Certificate { get; private set; }

    public async Task InitializeAsync()
    {
        Host = await DeemServicesHost.StartAsync(TestAgent.NewFolder(), 0);
        Certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Host.CertificatePath));
        Reset();
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    /// <summary>Corporate-owned settings with the given HMAC, and a remote config that enables Deem.</summary>
    public void Reset(string hmac = Hmac)
    {
        File.WriteAllText(Host.SettingsPath, new JsonObject
        {
            ["device_uuid"] = "uuid-1", ["device_udid"] = Udid, ["base_url"] = $"localhost:{Host.Port}",
            ["HMAC"] = hmac, ["device_ownership"] = 1, ["email"] = "alice@example.com"
        }.ToJsonString());
        File.WriteAllText(Host.RemoteConfigPath, TestAgent.RemoteConfig(true, 300));
        File.Delete(Host.EventsPath);
    }

    /// <summary>The uploaded events, one JSON object each.</summary>
    public List<JsonNode> Uploaded() => File.Exists(Host.EventsPath)
        ? File.ReadAllLines(Host.EventsPath).Select(line => JsonNode.Parse(line)!).ToList()
        : new List<JsonNode>();

    public JsonNode UploadedEvent(string name) => Uploaded().Single(e => (string?)e["attributes"]!["event_name"] == name);
}

/// <summary>
/// The agent as its start builds it (AddDeemAgent), with every path in a new folder, the native
/// stand-in reading the given events, the hub at the stand-ins' socket and their certificate trusted.
/// </summary>
public sealed class TestAgent : IAsyncDisposable
{
    private TestAgent(string folder, IHost host)
    {
        Folder = folder;
        Host = host;
    }

    public string Folder { get; }
    public IHost Host { get; }
    public IServiceProvider Services => Host.Services;
    public IDeemConfigProvider ConfigProvider => Services.GetRequiredService<IDeemConfigProvider>();
    public string NativeLog => Path.Combine(Folder, "native.log");
    public string CachePath => Path.Combine(Folder, "cache");

    public static string NewFolder() => Directory.CreateTempSubdirectory("deem-test-").FullName;

    public static string RemoteConfig(bool enabled, int refreshSeconds) =>
        new JsonObject
        {
            ["deem_enabled"] = enabled,
            ["deem_agent_global_config"] = new JsonObject { ["refresh_interval_seconds"] = refreshSeconds, ["enabled_entities"] = new JsonArray() }
        }.ToJsonString();

    /// <param name="events">Lines for the native stand-in.</param>
    /// <param name="remoteEnabled">Whether a cached remote config enabling Deem is there at start.</param>
    public static TestAgent Create(StandIns standIns, string events = "", bool remoteEnabled = true,
        Dictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "events.txt"), events);
        SetNativeEnvironment("DEEM_NATIVE_EVENTS", Path.Combine(folder, "events.txt"));
        SetNativeEnvironment("DEEM_NATIVE_LOG_FILE", Path.Combine(folder, "native.log"));
        Directory.CreateDirectory(Path.Combine(folder, "cache"));
        if (remoteEnabled)
        {
            File.WriteAllText(Path.Combine(folder, "cache", "deemRemoteConfig.json"), RemoteConfig(true, 300));
        }

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["NativeCacheOptions:Path"] = Path.Combine(folder, "cache"),
            ["DataStoreOptions:Path"] = Path.Combine(folder, "store"),
            ["IntelligenceOptions:SendFrequencyInSeconds"] = "1",
            ["IntelligenceOptions:FastSendFrequencyInSeconds"] = "1",
            ["MixedModeOptions:DeemTlmConfPath"] = Path.Combine(folder, "tlm", "deemTlm.conf"),
            ["ForwarderOptions:MaxEventQueueSize"] = "100000",
            ["ForwarderOptions:MaxEventAge"] = "40",
            ["UdsCommunicationSettings:SocketPath"] = standIns.Host.SocketPath,
            ["UdsCommunicationSettings:ConnectionRetryIntervalInMilliseconds"] = "200",
            ["DeemDisablementOptions:InstallConfigPath"] = Path.Combine(folder, "install.plist"),
            ["DeemDisablementOptions:LocalConfigPath"] = Path.Combine(folder, "local.plist"),
            ["DeemDisablementOptions:MonitorFrequencyInSeconds"] = "1",
            ["Serilog:Using:0"] = "EvteTo.Deem.Common",
            ["Serilog:MinimumLevel:Default"] = "Information",
            ["Serilog:WriteTo:0:Name"] = "Native",
            ["Serilog:WriteTo:0:Args:outputTemplate"] = "{Message:lj}",
        });
        if (settings != null)
        {
            builder.Configuration.AddInMemoryCollection(settings);
        }

        builder.Services.AddDeemAgent(builder.Configuration);
        builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions { CertificateChainPolicy = Trusting(standIns.Certificate) }
        }));
        services?.Invoke(builder.Services);
        return new TestAgent(folder, builder.Build());
    }

    public Task StartAsync() => Host.StartAsync();

    /// <summary>
    /// The agent's stop stops the hub client; tests that never start the agent stop it here, as the
    /// tests go on in the same process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        ((EvteTo.Deem.MacOS.HubClient.HubClient)Services.GetRequiredService<EvteTo.Deem.Common.HubClient.IHubClient>()).Dispose();
        Host.Dispose();
    }

    /// <summary>
    /// Waits for the condition, for 20 seconds at most; a file that the agent is rewriting (deleted
    /// before it is written again) counts as not yet.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            await Task.Delay(100);
        }
    }

    private static bool Holds(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    private static X509ChainPolicy Trusting(X509Certificate2 certificate)
    {
        var policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust };
        policy.CustomTrustStore.Add(certificate);
        return policy;
    }

    /// <summary>The native stand-in reads the process environment, which Environment.SetEnvironmentVariable leaves alone.</summary>
    public static void SetNativeEnvironment(string name, string value) => setenv(name, value, 1);

    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);
}
