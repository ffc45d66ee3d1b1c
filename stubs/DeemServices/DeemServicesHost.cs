// Stand-in for the hub agent, the device-services server and the analytics service; see Program.cs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using aw.dpa.protocol.v2;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DeemServices;

/// <summary>
/// The work folder holds hubSettings.json (sent by the hub, written with defaults when absent),
/// remoteConfig.json (served as the remote config, likewise), hub.sock, cert.pem (the self-signed
/// localhost certificate made at start) and events.jsonl (each uploaded event as one JSON line).
/// </summary>
public sealed class DeemServicesHost : IAsyncDisposable
{
    private const int SettingsMessage = 1501;
    private const int HmacFailureMessage = 1504;

    private readonly WebApplication app;
    private readonly Socket hubListener;
    private readonly CancellationTokenSource stopping = new();
    private readonly ConcurrentDictionary<string, string> deviceTokens = new();
    private readonly ConcurrentDictionary<string, bool> accessTokens = new();
    private readonly object eventsLock = new();

    private DeemServicesHost(string workFolder, WebApplication app, Socket hubListener)
    {
        WorkFolder = workFolder;
        this.app = app;
        this.hubListener = hubListener;
    }

    public string WorkFolder { get; }
    public int Port { get; private set; }
    public string SocketPath => Path.Combine(WorkFolder, "hub.sock");
    public string SettingsPath => Path.Combine(WorkFolder, "hubSettings.json");
    public string RemoteConfigPath => Path.Combine(WorkFolder, "remoteConfig.json");
    public string EventsPath => Path.Combine(WorkFolder, "events.jsonl");
    public string CertificatePath => Path.Combine(WorkFolder, "cert.pem");
    public int AccessTokensIssued { get; private set; }

    /// <summary>Ends on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    /// <summary>Forgets every access token issued, so the next upload or config read is refused with 401.</summary>
    public void RevokeAccessTokens() => accessTokens.Clear();

    /// <summary>Port 0 takes a free port.</summary>
    public static async Task<DeemServicesHost> StartAsync(string workFolder, int port)
    {
        Directory.CreateDirectory(workFolder);
        var certificate = CreateCertificate();
        File.WriteAllText(Path.Combine(workFolder, "cert.pem"), certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
        var app = builder.Build();

        var socketPath = Path.Combine(workFolder, "hub.sock");
        File.Delete(socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen();

        var host = new DeemServicesHost(workFolder, app, listener);
        host.MapRoutes();
        await app.StartAsync();
        host.Port = new Uri(app.Urls.First()).Port;
        host.WriteDefaults();
        _ = host.AcceptHubClientsAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        hubListener.Dispose();
        File.Delete(SocketPath);
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private void WriteDefaults()
    {
        if (!File.Exists(SettingsPath))
        {
            File.WriteAllText(SettingsPath, new JsonObject
            {
                ["device_uuid"] = Guid.NewGuid().ToString(),
                ["device_udid"] = Guid.NewGuid().ToString("N").ToUpperInvariant(),
                ["base_url"] = $"localhost:{Port}",
                ["HMAC"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                ["device_ownership"] = 1,
                ["email"] = "user@example.com"
            }.ToJsonString());
        }

        if (!File.Exists(RemoteConfigPath))
        {
            File.WriteAllText(RemoteConfigPath, """{"deem_enabled": true, "deem_agent_global_config": {"refresh_interval_seconds": 300, "enabled_entities": []}}""");
        }
    }

    // ---- hub agent: frames of int64 length (type + payload), int32 type, UTF-8 JSON payload ----

    private async Task AcceptHubClientsAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var client = await hubListener.AcceptAsync(stopping.Token);
                _ = ServeHubClientAsync(client);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
        }
    }

    private async Task ServeHubClientAsync(Socket client)
    {
        using var stream = new NetworkStream(client, ownsSocket: true);
        try
        {
            await SendSettingsAsync(stream);
            var header = new byte[12];
            while (!stopping.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, stopping.Token);
                var payload = new byte[BitConverter.ToInt64(header, 0) - sizeof(int)];
                await stream.ReadExactlyAsync(payload, stopping.Token);
                if (BitConverter.ToInt32(header, 8) == HmacFailureMessage)
                {
                    await SendSettingsAsync(stream);
                }
            }
        }
        catch (Exception)
        {
            // The agent closed the connection.
        }
    }

    private async Task SendSettingsAsync(Stream stream)
    {
        var payload = Encoding.UTF8.GetBytes(File.ReadAllText(SettingsPath));
        var frame = new byte[12 + payload.Length];
        BitConverter.GetBytes(payload.Length + 4L).CopyTo(frame, 0);
        BitConverter.GetBytes(SettingsMessage).CopyTo(frame, 8);
        payload.CopyTo(frame, 12);
        await stream.WriteAsync(frame, stopping.Token);
    }

    private JsonNode ReadSettings() => JsonNode.Parse(File.ReadAllText(SettingsPath))!;

    // ---- device services and analytics ----

    private void MapRoutes()
    {
        app.MapGet("/deviceservices/devices/{udid}/token", (HttpRequest request, HttpResponse response, string udid) =>
        {
            var hmac = ReadSettings()["HMAC"]!.GetValue<string>();
            var deviceUid = request.Headers["aw-device-uid"].ToString();
            if (request.Headers.Authorization.ToString() != deviceUid + ":" + Sign(request, deviceUid, hmac))
            {
                response.Headers["x-aw-status"] = "1001";
                response.Headers["x-aw-error-message"] = "HMAC signature does not match";
                return Results.StatusCode(403);
            }

            var token = NewToken();
            deviceTokens[token] = udid;
            return Results.Json(new { Token = token });
        });

        app.MapGet("/intelligence/deployment", (HttpRequest request) =>
        {
            if (!deviceTokens.ContainsKey(Bearer(request)))
            {
                return Results.Unauthorized();
            }

            var host = $"localhost:{Port}";
            return Results.Json(new
            {
                DeploymentId = "stand-in",
                ConfigHost = host,
                DpaAuthHost = host,
                DpaAuthPath = "/dpa/auth",
                DpaEventProxyHost = host,
                DpaEventProxyPath = "/dpa/events"
            });
        });

        app.MapPost("/dpa/auth", (HttpRequest request) =>
        {
            if (!deviceTokens.ContainsKey(Bearer(request)))
            {
                return Results.Unauthorized();
            }

            var token = NewToken();
            accessTokens[token] = true;
            AccessTokensIssued++;
            return Results.Json(new JsonObject { ["access_token"] = token });
        });

        app.MapPost("/dpa/events", async (HttpRequest request) =>
        {
            if (!accessTokens.ContainsKey(Bearer(request)))
            {
                return Results.Unauthorized();
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var lines = Events.Parser.ParseFrom(body.ToArray()).Event.Select(e => ToJson(e).ToJsonString() + "\n");
            lock (eventsLock)
            {
                File.AppendAllText(EventsPath, string.Concat(lines));
            }

            return Results.Ok();
        });

        app.MapGet("/deem/config", (HttpRequest request) =>
        {
            if (!accessTokens.ContainsKey(Bearer(request)))
            {
                return Results.Unauthorized();
            }

            return Results.Text("{\"data\": " + File.ReadAllText(RemoteConfigPath) + "}", "application/json");
        });
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static string Bearer(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : string.Empty;
    }

    /// <summary>
    /// The device signature: the verb, five content and date lines, the five conditional headers,
    /// the device header and the lowercased host and path, signed with HMAC-SHA256 keyed by the
    /// UTF-8 HMAC of the hub settings.
    /// </summary>
    private static string Sign(HttpRequest request, string deviceUid, string hmac)
    {
        string Header(string name) => request.Headers[name].FirstOrDefault() ?? string.Empty;
        var text = new StringBuilder();
        text.Append(request.Method).Append('\n');
        foreach (var name in new[] { "Content-Encoding", "Content-Language", "Content-Type", "Date", "If-Modified-Since", "If-Match", "If-None-Match", "If-Unmodified-Since", "Range" })
        {
            text.Append(Header(name)).Append('\n');
        }

        text.Append("aw-device-uid:").Append(deviceUid).Append('\n');
        text.Append(request.Host.Host.ToLowerInvariant()).Append(request.Path.Value!.ToLowerInvariant());
        using var hasher = new HMACSHA256(Encoding.UTF8.GetBytes(hmac));
        return Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>One uploaded event: its type, timestamp, extensions and every attribute with its typed value.</summary>
    private static JsonObject ToJson(Event e)
    {
        var attributes = new JsonObject();
        foreach (var (name, field) in e.Attribute)
        {
            attributes[name] = field.ValueCase switch
            {
                ValueField.ValueOneofCase.FieldString => field.FieldString,
                ValueField.ValueOneofCase.FieldInteger => field.FieldInteger,
                ValueField.ValueOneofCase.FieldLong => field.FieldLong,
                ValueField.ValueOneofCase.FieldDouble => field.FieldDouble,
                ValueField.ValueOneofCase.FieldFloat => field.FieldFloat,
                ValueField.ValueOneofCase.FieldBoolean => field.FieldBoolean,
                ValueField.ValueOneofCase.FieldDateTime => field.FieldDateTime.ToDateTimeOffset().ToString("o"),
                ValueField.ValueOneofCase.FieldUUID => $"{field.FieldUUID.Hi:x16}{field.FieldUUID.Lo:x16}",
                ValueField.ValueOneofCase.FieldStringList => new JsonArray(field.FieldStringList.Value.Select(v => (JsonNode?)v).ToArray()),
                _ => null
            };
        }

        return new JsonObject
        {
            ["type"] = e.Type,
            ["timestamp"] = e.Timestamp?.ToDateTimeOffset().ToString("o"),
            ["event_id"] = e.EventExt is null ? null : $"{e.EventExt.EventId.Hi:x16}{e.EventExt.EventId.Lo:x16}",
            ["operation"] = e.EntityExt?.Operation.ToString(),
            ["attributes"] = attributes
        };
    }
}
