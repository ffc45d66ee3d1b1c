using System.Net;
using System.Security.Cryptography;
using System.Text;
using aw.dpa.protocol.v2;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Store;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.Common.UemClient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvteToDeem.Tests;

/// <summary>The event pipeline of the Common library, as the agent joins it, on a real SQLite store.</summary>
[Collection("agent")]
public class PipelineTests
{
    private static readonly Dictionary<string, string?> PreconfiguredHub = new()
    {
        ["HubSettings:HMAC"] = "configured-hmac",
        ["HubSettings:Email"] = "bob@example.com",
        ["HubSettings:DeviceOwnership"] = "CorporateDedicated"
    };

    private readonly StandIns standIns;

    public PipelineTests(StandIns standIns)
    {
        this.standIns = standIns;
        standIns.Reset();
    }

    private static Dictionary<string, string> Event(string name, params (string Key, string Value)[] fields)
    {
        var data = new Dictionary<string, string> { ["event_type"] = "devices", ["event_name"] = name };
        foreach (var (key, value) in fields)
        {
            data[key] = value;
        }

        return data;
    }

    private static string Now(int offsetSeconds = 0) => DateTimeOffset.UtcNow.AddSeconds(offsetSeconds).ToUnixTimeMilliseconds().ToString();

    [Fact]
    public async Task FormatterTypesAttributesAndDecoratesEvents()
    {
        await using var agent = TestAgent.Create(standIns,
            "device vendor=Apple model=Mac14 serial=SER1 computername=\"Bob Mac\" processor=M2 systemtype=arm64 memorybytes=42",
            settings: PreconfiguredHub);
        var formatter = agent.Services.GetRequiredService<ITargetFormatter>();

        var events = Events.Parser.ParseFrom(formatter.Format(new[]
        {
            new Dictionary<string, string>
            {
                ["event_type"] = "apps", ["event_name"] = "Application Exit", ["return_code"] = "14", ["memory_usage_percent"] = "55.5",
                ["ipv4_enabled"] = "true", ["ipv4_addresses"] = "a,,b", ["create_time"] = "1700000000123", ["up_time_millis"] = "60000",
                ["duration_millis"] = "5", ["publisher"] = "", ["app_path"] = "/Applications/Foo.app/Contents/MacOS/Foo",
                ["application"] = "Foo.app", ["deem_event_time"] = "1700000000999", ["end_time"] = "unknown"
            },
            new Dictionary<string, string> { ["event_type"] = "asset_info", ["processor"] = "Other" },
            new Dictionary<string, string> { ["event_type"] = "display", ["event_name"] = "Sleep", ["user"] = "alice", ["duration_millis"] = "5" },
            Event("System Crash", ("stack_trace", new string('x', 1500))),
            new Dictionary<string, string> { ["event_type"] = "apps", ["event_name"] = "Application Hang", ["duration_millis"] = "5" }
        })).Event;

        var exit = events[0];
        Assert.Equal("apps", exit.Type);
        Assert.Equal(1700000000999, exit.Timestamp.ToDateTimeOffset().ToUnixTimeMilliseconds());
        Assert.NotNull(exit.EventExt.EventId);
        Assert.Null(exit.EntityExt);
        Assert.Equal(14, exit.Attribute["return_code"].FieldInteger);
        Assert.Equal(11, exit.Attribute["os_major"].FieldInteger);
        Assert.Equal(55.5, exit.Attribute["memory_usage_percent"].FieldDouble);
        Assert.True(exit.Attribute["ipv4_enabled"].FieldBoolean);
        Assert.Equal(new[] { "a", "b" }, exit.Attribute["ipv4_addresses"].FieldStringList.Value);
        Assert.Equal((1700000000L, 123000000), (exit.Attribute["create_time"].FieldDateTime.Seconds, exit.Attribute["create_time"].FieldDateTime.Nanos));
        Assert.Equal(60000, exit.Attribute["up_time_millis"].FieldLong);
        Assert.Null(exit.Attribute["end_time"].FieldDateTime);
        Assert.Equal(42, exit.Attribute["physical_memory_bytes"].FieldLong);
        Assert.False(exit.Attribute.ContainsKey("duration_millis"));
        Assert.False(exit.Attribute.ContainsKey("deem_event_time"));
        Assert.Equal(("Not Available", "Foo.app", "Foo"), (exit.Attribute["publisher"].FieldString, exit.Attribute["name"].FieldString, exit.Attribute["application"].FieldString));
        Assert.Equal(("Bob Mac", "SER1", "Apple", "macos", "M2"), (exit.Attribute["device_name"].FieldString, exit.Attribute["device_serial_number"].FieldString,
            exit.Attribute["device_make"].FieldString, exit.Attribute["platform"].FieldString, exit.Attribute["processor"].FieldString));
        Assert.Equal("bob@example.com", exit.Attribute["enrolled_user_email"].FieldString);

        var asset = events[1];
        Assert.Equal(OperationType.Put, asset.EntityExt.Operation);
        Assert.Null(asset.EventExt);
        Assert.Equal(("Other", "bob@example.com"), (asset.Attribute["processor"].FieldString, asset.Attribute["enrolled_user_email"].FieldString));
        Assert.False(events[2].Attribute.ContainsKey("user"));
        Assert.False(events[2].Attribute.ContainsKey("duration_millis"));
        Assert.False(events[2].Attribute.ContainsKey("processor"));
        Assert.Equal(1000, events[3].Attribute["stack_trace"].FieldString.Length);
        Assert.Equal(5, events[4].Attribute["duration_millis"].FieldLong);
        Assert.Empty(formatter.Format(Array.Empty<Dictionary<string, string>>()));
    }

    [Fact]
    public async Task EventProcessorPairsStartWithExitAndForegroundWithBackground()
    {
        await using var agent = TestAgent.Create(standIns, settings: PreconfiguredHub);
        var processor = agent.Services.GetRequiredService<IEventProcessor>();
        var created = new List<Dictionary<string, string>>();
        processor.NewEventCreated += (_, e) => created.Add(e);
        Dictionary<string, string> App(string name, long time, string pid = "42") => new()
        {
            ["event_type"] = "apps", ["event_name"] = name, ["user"] = "alice", ["process_id"] = pid,
            ["trigger_time"] = time.ToString(), ["application"] = "Foo", ["app_path"] = "/Applications/Foo.app"
        };

        Assert.True(await processor.Process("macos_app_start_stop_correlated", "added", App("Application Start", 10000)));
        Assert.False(await processor.Process("macos_app_foreground_background", "added", App("Application Foreground", 20000)));
        Assert.False(await processor.Process("macos_app_foreground_background", "added", App("Application Background", 23500)));
        var exit = App("Application Exit", 70000);
        exit["app_path"] = string.Empty;
        Assert.True(await processor.Process("macos_app_start_stop_correlated", "added", exit));
        Assert.False(await processor.Process("macos_app_start_stop_correlated", "added", App("Application Exit", 80000, pid: "43")));
        Assert.False(await processor.Process("log", "removed", App("Application Start", 1000)));

        Assert.Equal(("60000", "/Applications/Foo.app", "10000", "70000"), (exit["up_time_millis"], exit["app_path"], exit["create_time"], exit["end_time"]));
        var foreground = Assert.Single(created);
        Assert.Equal(("3500", "20000", "10000"), (foreground["duration_millis"], foreground["activation_time"], foreground["create_time"]));
    }

    [Fact]
    public async Task PersistentQueueKeepsEventsUntilCommittedAndDropsOldOnes()
    {
        await using var agent = TestAgent.Create(standIns, settings: PreconfiguredHub);
        var queue = agent.Services.GetRequiredService<ITargetQueue>();
        Assert.True(agent.ConfigProvider.DeemEnabled);
        static List<string> Names(byte[] batch) => Events.Parser.ParseFrom(batch).Event.Select(e => e.Attribute["event_name"].FieldString).ToList();

        await queue.Enqueue("macos_boot", "added", Event("Boot", ("end_time", Now())));
        Assert.Equal(new[] { "Boot" }, Names(await queue.BeginDequeue()));
        Assert.Null(await queue.BeginDequeue());
        Assert.True(await queue.AbortDequeue());
        Assert.Equal(new[] { "Boot" }, Names(await queue.BeginDequeue()));
        Assert.True(await queue.CommitDequeue());
        Assert.Equal(0, await queue.GetQueueSize());

        agent.ConfigProvider.DeemEnabled = false;
        await queue.Enqueue("macos_boot", "added", Event("Boot", ("end_time", Now())));
        Assert.Equal(0, await queue.GetQueueSize());
        agent.ConfigProvider.DeemEnabled = true;

        await queue.Enqueue("log", "added", Event("First", ("end_time", Now(5))));
        await queue.Enqueue("log", "added", Event("Second", ("end_time", Now(5))));
        await queue.Enqueue("log", "added", Event("Third", ("end_time", Now(5))));
        await queue.Enqueue("log", "added", Event("Old", ("end_time", Now(-3600))));
        Assert.Equal(2, await queue.Purge(3, 1));
        Assert.Equal(new[] { "Third" }, Names(await queue.BeginDequeue()));
        Assert.True(await queue.CommitDequeue());
        Assert.Equal(0, await queue.GetQueueSize());

        // A batch over the size limit is discarded, and the rows after it go out.
        agent.ConfigProvider.DeemConfig.VMWForwarderMaxBatchSizeMb = 1;
        await queue.Enqueue("log", "added", Event("Big", ("description", new string('x', 1_500_000)), ("end_time", Now())));
        Assert.Null(await queue.BeginDequeue());
        Assert.True(await queue.AbortDequeue());
        await queue.Enqueue("log", "added", Event("Small", ("end_time", Now())));
        Assert.Equal(new[] { "Small" }, Names(await queue.BeginDequeue()));
        Assert.True(await queue.CommitDequeue());

        // A line limit of 0 is no limit, so an empty queue does not exceed it.
        agent.ConfigProvider.DeemConfig.VMWForwarderMaxDbLines = 0;
        Assert.False(await queue.QueueSizeExceedsMaxLimit());
    }

    [Fact]
    public async Task DataStoreKeepsItsLockOnCancellationAndLogsAFailedTimerFlush()
    {
        await using var agent = TestAgent.Create(standIns, settings: PreconfiguredHub);
        var store = agent.Services.GetRequiredService<IDataStore>();
        var table = new TableDefinition
        {
            Name = "pairs", DataStoreName = "pairs.db",
            ColumnDefinitions = new ColumnDefinition[] { new() { Name = "key", Type = "TEXT", PrimaryKey = true } }
        };
        await store.InitializeAsync(new[] { table }, CancellationToken.None);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.GetRowCountAsync(table, new CancellationToken(true)));
        Assert.Equal(0, await store.GetRowCountAsync(table, CancellationToken.None));

        await store.InsertAsync(table, new Dictionary<string, object> { ["key"] = "same" }, CancellationToken.None);
        await store.InsertAsync(table, new Dictionary<string, object> { ["key"] = "same" }, CancellationToken.None);
        await TestAgent.WaitUntil(() => File.ReadAllText(agent.NativeLog).Contains("Failed to write the event buffer to database."), 45);
    }

    [Fact]
    public async Task ForwarderCommitsSentBatchesAndBacksOffOnRefusals()
    {
        var proxy = new RecordingProxy();
        await using var agent = TestAgent.Create(standIns, settings: new(PreconfiguredHub) { ["IntelligenceOptions:SendFrequencyInSeconds"] = "3" },
            services: s => s.AddSingleton<IEventProxy>(proxy));
        await agent.ConfigProvider.StartAsync(CancellationToken.None);
        var queue = agent.Services.GetRequiredService<ITargetQueue>();
        var forwarder = agent.Services.GetRequiredService<IDataTarget>();

        await queue.Enqueue("log", "added", Event("Sent", ("end_time", Now())));
        await forwarder.StartAsync(CancellationToken.None);
        await TestAgent.WaitUntil(() => proxy.Batches == 1);
        await TestAgent.WaitUntil(() => queue.GetQueueSize().Result == 0);

        proxy.Status = HttpStatusCode.Unauthorized;
        await queue.Enqueue("log", "added", Event("Refused", ("end_time", Now())));
        await TestAgent.WaitUntil(() => proxy.Resets > 0);
        Assert.Equal(1, await queue.GetQueueSize());

        // A Retry-After that is no number delays one normal interval; then, with the queue over its
        // limit, the fast interval (1 s, plus the 1 s after a send) follows again.
        agent.ConfigProvider.DeemConfig.VMWForwarderMaxDbLines = 1;
        await queue.Enqueue("log", "added", Event("Backlog", ("end_time", Now())));
        await queue.Enqueue("log", "added", Event("Backlog", ("end_time", Now())));
        await queue.Enqueue("log", "added", Event("Backlog", ("end_time", Now())));
        (proxy.RetryAfter, proxy.Status) = ("soon", HttpStatusCode.TooManyRequests);
        await TestAgent.WaitUntil(() => proxy.LastStatus == HttpStatusCode.TooManyRequests);
        proxy.Status = HttpStatusCode.OK;
        await TestAgent.WaitUntil(() => proxy.Sent.Count == 3);
        Assert.True(proxy.Sent[2] - proxy.Sent[1] < TimeSpan.FromSeconds(3), "fast sends after a short backoff");

        (proxy.RetryAfter, proxy.Status) = ("600", HttpStatusCode.TooManyRequests);
        await TestAgent.WaitUntil(() => proxy.LastStatus == HttpStatusCode.TooManyRequests);
        var batches = proxy.Batches;
        await Task.Delay(4000);
        Assert.Equal(batches, proxy.Batches);
        Assert.Equal(2, await queue.GetQueueSize());
        await forwarder.StopAsync(CancellationToken.None);
    }

    [Fact]
    public void HmacAuthSignerSignsTheCanonicalRequest()
    {
        var payload = new byte[] { 1, 2, 3 };
        const string url = "https://Host.Example.com:8443/DeviceServices/Token?x=1";
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(payload) };
        new HmacAuthSigner().SignRequest(request, new UemSettings
        {
            TargetUrl = url, HttpMethod = HttpMethod.Post, ContentType = "application/json", ContentEncoding = "gzip",
            Hmac = "key", DeviceUdid = "UD1", AccessToken = "token"
        }, payload, new DateTime(2026, 1, 2, 3, 4, 5));

        var text = "POST\ngzip\n\napplication/json\n1/2/2026 3:4:5\n\n\n\n\n\naw-device-uid:UD1\nhost.example.com/deviceservices/token" +
                   Convert.ToBase64String(SHA256.HashData(payload));
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("key"), Encoding.UTF8.GetBytes(text)));
        string Header(string name) => request.Headers.GetValues(name).Single();
        Assert.Equal("UD1:" + signature, Header("Authorization"));
        Assert.Equal(("1/2/2026 3:4:5", "UD1", "HMAC-SHA256", "1", "device", "token"),
            (Header("Date"), Header("aw-device-uid"), Header("aw-auth-signature-method"), Header("aw-auth-signature-version"), Header("aw-auth-realm"), Header("x-lanvaren-authtoken")));
    }

    private sealed class RecordingProxy : IEventProxy
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string RetryAfter { get; set; } = "600";
        public List<DateTime> Sent { get; } = new();
        public HttpStatusCode? LastStatus { get; private set; }
        public int Batches { get; private set; }
        public int Resets { get; private set; }

        public Task<Tuple<bool, HttpResponseMessage>> SendEvent(byte[] eventData)
        {
            if (eventData == null || eventData.Length == 0)
            {
                return Task.FromResult(Tuple.Create<bool, HttpResponseMessage>(true, null));
            }

            Batches++;
            LastStatus = Status;
            if (Status == HttpStatusCode.OK)
            {
                Sent.Add(DateTime.UtcNow);
            }

            var response = new HttpResponseMessage(Status);
            response.Headers.TryAddWithoutValidation("Retry-After", RetryAfter);
            return Task.FromResult(Tuple.Create(response.IsSuccessStatusCode, response));
        }

        public void ResetTokenCache() => Resets++;
    }
}
