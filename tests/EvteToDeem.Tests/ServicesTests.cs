/*
 * Runs the agent's hub client, token provider and intelligence client against the shared StandIns
 * host. Each test builds a fresh agent with TestAgent.Create and disposes it at the end. Tests
 * poll observable state with TestAgent.WaitUntil, then change the host's behaviour mid-test,
 * through StandIns.Reset or token revocation, and assert that the clients recover. The xUnit
 * collection keeps these tests from running in parallel with other tests that share the same
 * StandIns.
 */
using aw.dpa.protocol.v2;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.UemClient;
using EvteTo.Deem.MacOS;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvteToDeem.Tests;

/// <summary>The agent's clients of the hub, the device services and the analytics service, against the stand-ins.</summary>
[Collection("agent")]
public class ServicesTests
{
    private readonly StandIns standIns;

    public ServicesTests(StandIns standIns)
    {
        this.standIns = standIns;
        // xUnit constructs the class anew for every test, so this Reset clears whatever the
        // previous test left on the shared host.
        standIns.Reset();
    }

    [Fact]
    public async Task HubClientReceivesCachesAndRefreshesSettings()
    {
        await using var agent = TestAgent.Create(standIns);
        var hubClient = agent.Services.GetRequiredService<IHubClient>();
        var received = new List<HubSettings>();
        hubClient.NewSettingsDetected += (_, settings) => received.Add(settings);
        hubClient.Start();

        await TestAgent.WaitUntil(() => received.Count == 1);
        Assert.Equal((StandIns.Hmac, StandIns.Udid, true), (hubClient.CurrentHubSettings.HMAC, hubClient.CurrentHubSettings.DeviceUdid, hubClient.CurrentHubSettings.ShouldHarvestData));
        var cached = JObject.Parse(File.ReadAllText(Path.Combine(agent.CachePath, "telemetrySettings.json")));
        // The cached JSON must keep device_ownership as 1 while its HMAC entry reads null.
        Assert.Equal((1, null), ((int)cached["device_ownership"]!, (string?)cached["HMAC"]));

        // After this Reset the host serves renewed-hmac, so a refresh must raise a second
        // NewSettingsDetected carrying it.
        standIns.Reset("renewed-hmac");
        Assert.True(await hubClient.RequestRefreshSettingsAsync());
        await TestAgent.WaitUntil(() => received.Count == 2);
        Assert.Equal("renewed-hmac", hubClient.CurrentHubSettings.HMAC);
    }

    [Fact]
    public async Task UemClientGetsATokenAndRenewsAnExpiredHmac()
    {
        await using var agent = TestAgent.Create(standIns);
        var tokens = agent.Services.GetRequiredService<IIntelligenceAuthTokenProvider>();
        var hubClient = agent.Services.GetRequiredService<IHubClient>();
        await TestAgent.WaitUntil(() => hubClient.CurrentHubSettings?.HMAC == StandIns.Hmac);
        await Task.Delay(200);

        Assert.False(string.IsNullOrEmpty((await tokens.GetIntelligenceAuthToken())?.Token));

        // With the HMAC rotated, the first token request is refused. The provider must pick up the
        // new HMAC and retry, and the elapsed-time check pins that retry at two seconds or later.
        standIns.Reset("rotated-hmac");
        var started = DateTime.UtcNow;
        var token = await tokens.GetIntelligenceAuthToken();
        Assert.False(string.IsNullOrEmpty(token?.Token));
        Assert.Equal("rotated-hmac", hubClient.CurrentHubSettings.HMAC);
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(2), "the first, refused attempt is retried after its delay");
    }

    [Fact]
    public async Task IntelligenceClientReadsTheRemoteConfigAndUploadsWithAFreshTokenAfterARefusedConfigRead()
    {
        await using var agent = TestAgent.Create(standIns);
        var client = agent.Services.GetRequiredService<IntelligenceClient>();
        File.WriteAllText(standIns.Host.RemoteConfigPath, TestAgent.RemoteConfig(true, 120));
        var hubClient = agent.Services.GetRequiredService<IHubClient>();
        await TestAgent.WaitUntil(() => hubClient.CurrentHubSettings?.HMAC != null);
        await Task.Delay(200);

        var config = await client.GetConfig();
        Assert.Equal((true, 120), (config.DeemEnabled, config.DeemAgentGlobalConfig.RefreshIntervalSeconds));

        // Serializes one protobuf event of the given type with a long attribute n of 7, which the
        // upload check below reads back from JSON.
        static byte[] Batch(string type) => new Events { Event = { new Event { Type = type, Attribute = { ["n"] = new ValueField { FieldLong = 7 } } } } }.ToByteArray();
        Assert.True((await client.SendEvent(Batch("first"))).Item1);
        Assert.Equal(7L, (long)standIns.Uploaded().Single(e => (string?)e["type"] == "first")["attributes"]!["n"]!);
        // An empty payload still reports success.
        Assert.True((await client.SendEvent(Array.Empty<byte>())).Item1);

        var issued = standIns.Host.AccessTokensIssued;
        standIns.Host.RevokeAccessTokens();
        // Once tokens are revoked, this send fails with 401. The first config read then returns
        // null and the second succeeds, and exactly one new token is issued across those steps.
        var refused = await client.SendEvent(Batch("refused"));
        Assert.Equal((false, System.Net.HttpStatusCode.Unauthorized), (refused.Item1, refused.Item2.StatusCode));
        Assert.Null(await client.GetConfig());
        Assert.True((await client.GetConfig()).DeemEnabled);
        Assert.True((await client.SendEvent(Batch("second"))).Item1);
        Assert.Equal(issued + 1, standIns.Host.AccessTokensIssued);
        // The refused batch never reaches the host, so only first and second are uploaded, in that
        // order.
        Assert.Equal(new[] { "first", "second" }, standIns.Uploaded().Select(e => (string?)e["type"]));
    }
}
