using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.Targets;
using EvteTo.Deem.MacOS.NativeWrappers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvteToDeem.Tests;

[Collection("agent")]
public class AgentTests
{
    private const string SafariPath = "/Applications/Safari.app/Contents/MacOS/Safari";
    private readonly StandIns standIns;

    public AgentTests(StandIns standIns)
    {
        this.standIns = standIns;
        standIns.Reset();
    }

    [Fact]
    public async Task StartsEveryModuleFromItsEmbeddedConfigsAndStops()
    {
        await using var agent = TestAgent.Create(standIns);
        await agent.StartAsync();

        Assert.Equal("inProcSymbol", Assert.Single(agent.ConfigProvider.ExtensionConfig.Sources).Name);
        Assert.Equal(1500, agent.ConfigProvider.DeemConfig.VMWForwarderMaxDbLines);
        Assert.Equal(1, agent.ConfigProvider.DeemConfig.SendFrequencyInSeconds);
        Assert.Equal("{}", agent.ConfigProvider.OsQueryConfig.Trim());
        Assert.Equal(14, agent.Services.GetServices<IDataSource>().Count());
        await TestAgent.WaitUntil(() => agent.ConfigProvider.DeemEnabled);
        await agent.Host.StopAsync();
        Assert.Null(agent.ConfigProvider.DeemConfig);
    }

    [Fact]
    public async Task DeliversOneEventOfEachSourceToTheAnalyticsService()
    {
        await using var agent = TestAgent.Create(standIns, $"""
            device vendor=Apple model=MacBookPro18,3 serial=C02TEST computername="Test Mac" processor="Apple M1" systemtype=arm64 memorybytes=17179869184
            process type=200 pid=1234 uid=501 path={SafariPath} username=alice publisher=Apple version=17.1
            process type=210 pid=1234 uid=501 path={SafariPath} username=alice
            sleep ms=200
            process type=211 pid=1234 uid=501 path={SafariPath} username=alice
            process type=201 pid=1234 uid=501 path={SafariPath} username=alice
            perf cpuuser=12.5 cpuidle=80.25 cpusystem=7.25 cputotal=100 gpucount=1 gpu0model="Apple GPU" gpu0util=15 inerrors=1 outerrors=2 freespacemb=2048 memoryusage=55.5 cputemperature=48 batterycount=2 battery0charge=1.5 battery1charge=2
            appchange method=2 path=/Applications/Notes.app name=Notes.app shortversion=4.9 copyright="Apple Inc."
            appcrash application=Pages apppath=/Applications/Pages.app/Contents/MacOS/Pages version=13.2 user=alice module=WebKit moduleversion=17.1 moduletimestamp=1700000000000
            systemcrash crashpath=/panic.log version=14.1 process=kernel_task stacktrace="panic(cpu 0)"
            apphang application=Keynote apppath=/Applications/Keynote.app version=13.1 publisher=Apple duration=5000
            appunresponsive pid=777 application=Numbers apppath=/Applications/Numbers.app user=alice duration=7000
            systemupdate type=1 title="macOS 14.1.1" revision=23B81
            service type=3 pid=321 servicename=com.example.sampled imagename=/usr/libexec/sampled username=root
            resource cpu=35.5 memory=60.25 disk=1024 gpu0name="Apple GPU" appcount=1 app0processcount=3 app0cpu=20.5 app0user=alice app0package=com.apple.Safari
            adapter description=Wi-Fi manufacturer= model=AirPort nictype=Wireless physicaladdress=aa:bb:cc:dd:ee:ff
            network type=0 description=Wi-Fi nictype=Wireless ipv4enabled=1 ipv4addresses=a,b channel=36 frequency=5.5 rssi=-55 ssid=Net
            network type=3 description=Wi-Fi nictype=Wired txlinkspeed=866000000 rxavgbps=3400 rssi=-56
            asset memorybytes=8589934592 processor="Apple M1" firmwareversion=10151 systemtype=arm64 timezone=UTC diskfreespace=2048.5 diskfreepercentage=40.5
            """);
        await agent.StartAsync();
        await TestAgent.WaitUntil(() => standIns.Uploaded().Any(e => (string?)e["type"] == "asset_info"), 40);

        var exit = standIns.UploadedEvent("Application Exit")["attributes"]!;
        Assert.Equal("Safari", (string?)exit["application"]);
        Assert.Equal(SafariPath, (string?)exit["app_path"]);
        Assert.True((long)exit["up_time_millis"]! >= 0);
        Assert.True((long)standIns.UploadedEvent("Application Foreground")["attributes"]!["duration_millis"]! >= 200);
        Assert.Equal("Test Mac", (string?)exit["device_name"]);
        Assert.Equal("alice@example.com", (string?)exit["enrolled_user_email"]);

        var perf = standIns.UploadedEvent("Performance Counters")["attributes"]!;
        Assert.Equal(12.5, (double)perf["processor_total_user_totaltime"]!);
        Assert.Equal("Apple GPU", (string?)perf["gpu_name0"]);
        Assert.Equal(15.0, (double)perf["gpu_usage0"]!);
        Assert.Equal(2, (int)perf["network_interface_packets_outbound_errors"]!);
        Assert.Equal(3.5, (double)perf["battery_status_charge_rate"]!);
        Assert.Equal(48.0, (double)perf["thermal_zone_information_zone_temperature"]!);
        Assert.Equal(17179869184L, (long)perf["physical_memory_bytes"]!);

        var change = standIns.UploadedEvent("Application Change")["attributes"]!;
        Assert.Equal(("UpdateInstall", "Notes", "4.9", "Notes.app"),
            ((string?)change["method"], (string?)change["application"], (string?)change["version"], (string?)change["name"]));
        var crash = standIns.UploadedEvent("Application Crash")["attributes"]!;
        Assert.Equal(("Pages", "Not Available", "WebKit", "17.1"),
            ((string?)crash["application"], (string?)crash["publisher"], (string?)crash["module"], (string?)crash["module_version"]));
        Assert.NotNull(crash["trigger_time"]);
        var systemCrash = standIns.UploadedEvent("System Crash")["attributes"]!;
        Assert.Equal(("kernel_task", "panic(cpu 0)", "/panic.log"), ((string?)systemCrash["process"], (string?)systemCrash["stack_trace"], (string?)systemCrash["crash_path"]));
        Assert.Equal(5000L, (long)standIns.UploadedEvent("Application Hang")["attributes"]!["duration_millis"]!);
        var unresponsive = standIns.UploadedEvent("Application Unresponsive")["attributes"]!;
        Assert.Equal(("777", 7000L), ((string?)unresponsive["process_id"], (long)unresponsive["duration_millis"]!));
        var update = standIns.UploadedEvent("Patch Uninstall");
        Assert.Equal(("os_updates", "macOS 14.1.1", "23B81"), ((string?)update["type"], (string?)update["attributes"]!["title"], (string?)update["attributes"]!["revision_number"]));
        var service = standIns.UploadedEvent("Service Ended")["attributes"]!;
        Assert.Equal(("com.example.sampled", "321"), ((string?)service["service_name"], (string?)service["process_id"]));
        Assert.Equal(35.5, (double)standIns.UploadedEvent("device_resource_consumption")["attributes"]!["processor_usage_percentage"]!);
        var app = standIns.UploadedEvent("app_resource_consumption")["attributes"]!;
        Assert.Equal((3, "com.apple.Safari"), ((int)app["process_count"]!, (string?)app["name"]));

        var adapter = standIns.Uploaded().Single(e => (string?)e["type"] == "device_network_adapter");
        Assert.Equal(("Put", "Unknown", "AirPort"), ((string?)adapter["operation"], (string?)adapter["attributes"]!["nic_manufacturer"], (string?)adapter["attributes"]!["nic_model"]));
        var connected = standIns.UploadedEvent("net_event_l2_connected")["attributes"]!;
        Assert.Equal((true, 36, -55, 5.5f), ((bool)connected["ipv4_enabled"]!, (int)connected["dot11_channel"]!, (int)connected["dot11_rssi"]!, (float)connected["dot11_frequency"]!));
        Assert.Equal(new[] { "a", "b" }, connected["ipv4_addresses"]!.AsArray().Select(v => (string?)v));
        var statistics = standIns.UploadedEvent("net_event_l2_statistics")["attributes"]!;
        Assert.Equal((866000000L, 3400L), ((long)statistics["l2_tx_link_speed_bits_ps"]!, (long)statistics["l2_rx_avg_bps"]!));
        Assert.Null(statistics["dot11_rssi"]);
        var asset = standIns.Uploaded().Single(e => (string?)e["type"] == "asset_info");
        Assert.Null((string?)asset["event_id"]);
        Assert.Equal(("Apple M1", "10151", 2048.5), ((string?)asset["attributes"]!["processor"], (string?)asset["attributes"]!["bios_version"], (double)asset["attributes"]!["logicaldisk_free_space_mbytes"]!));
        Assert.Equal("delivered asset event", File.ReadLines(agent.NativeLog).Last(l => l.Contains("delivered")).Split(": ").Last());
    }
}
