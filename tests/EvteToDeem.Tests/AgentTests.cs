using EvteTo.Deem.Common.DataSource;
using EvteTo.Deem.Common.HubClient;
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
        await using var agent = TestAgent.Create(standIns, "user type=1 uid=501 username=alice");
        await agent.StartAsync();

        Assert.Equal("inProcSymbol", Assert.Single(agent.ConfigProvider.ExtensionConfig.Sources).Name);
        Assert.Equal(1500, agent.ConfigProvider.DeemConfig.VMWForwarderMaxDbLines);
        Assert.Equal(1, agent.ConfigProvider.DeemConfig.SendFrequencyInSeconds);
        Assert.Equal("{}", agent.ConfigProvider.OsQueryConfig.Trim());
        Assert.Equal(14, agent.Services.GetServices<IDataSource>().Count());
        await TestAgent.WaitUntil(() => agent.ConfigProvider.DeemEnabled);
        await TestAgent.WaitUntil(() => File.ReadAllText(agent.NativeLog).Contains("\"EvteTo.Deem.MacOS.NativeWrappers.LibMacOSNativeLogsCollector\": delivered user event"));
        Assert.Contains("native log [2] \"EvteTo.Deem.MacOS.DeemAgentService\": Deem agent started.", File.ReadAllText(agent.NativeLog));
        await agent.Host.StopAsync();
        Assert.Null(agent.ConfigProvider.DeemConfig);
        Assert.False(await agent.Services.GetRequiredService<IHubClient>().RequestRefreshSettingsAsync(), "the hub client is stopped");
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

    [Fact]
    public async Task DisabledAgentRoutesNothing()
    {
        await using var agent = TestAgent.Create(standIns, "service type=0 servicename=com.example.sampled", remoteEnabled: false);
        await agent.StartAsync();
        var hubClient = agent.Services.GetRequiredService<IHubClient>();
        await TestAgent.WaitUntil(() => hubClient.CurrentHubSettings?.HMAC != null);
        await Task.Delay(1500);
        Assert.False(agent.ConfigProvider.DeemEnabled);
        Assert.Equal(0, await agent.Services.GetRequiredService<ITargetQueue>().GetQueueSize());
        Assert.DoesNotContain("delivered", File.ReadAllText(agent.NativeLog));
    }

    [Fact]
    public async Task UserEventsFollowTheSessionRules()
    {
        const string loginWindow = "/System/Library/CoreServices/loginwindow.app/Contents/MacOS/loginwindow";
        const string screenSaver = "/System/Library/CoreServices/ScreenSaverEngine.app/Contents/MacOS/ScreenSaverEngine";
        await using var agent = TestAgent.Create(standIns, $"""
            boot
            shutdown
            user type=1 uid=501 username=alice
            user type=20 uid=501 username=alice
            process type=210 pid=88 path={loginWindow}
            user type=20 uid=501 username=alice
            user type=20 uid=501 username=alice
            user type=21 uid=501 username=alice
            user type=21 uid=501 username=alice
            process type=211 pid=88 path={loginWindow}
            user type=21 uid=501 username=alice
            user type=3 uid=502 alreadylogon=1 username=bob
            user type=3 uid=503 loginwindow=1 alreadylogon=1 username=carol
            user type=2 uid=501 username=alice
            user type=40 uid=501 username=alice
            user type=41 uid=501 username=alice
            process type=200 pid=4242 uid=501 path={screenSaver} username=alice
            process type=201 pid=4242 uid=501 path={screenSaver} username=alice
            service type=0 servicename=com.example.last
            """);
        await agent.StartAsync();
        await TestAgent.WaitUntil(() => standIns.Uploaded().Any(e => (string?)e["type"] == "services"), 30);

        var user = standIns.Uploaded().Where(e => (string?)e["type"] is "user_actions" or "display" or "devices")
            .Select(e => e["attributes"]!).Select(a => string.Join(" ", new[] { a["event_name"], a["user"], a["result"] }.Where(v => v != null))).OrderBy(n => n);
        Assert.Equal(new[] { "Boot success", "Lock alice", "Logon alice success", "Logon carol failed", "Logout alice", "Screen Saver Off alice",
            "Screen Saver On alice", "Shutdown success", "Sleep", "Unlock alice", "Wake" }, user);
        var boot = File.ReadAllText(Path.Combine(agent.CachePath, "bootTimeCache"));

        agent.ConfigProvider.DeemEnabled = false;
        agent.ConfigProvider.DeemEnabled = true;
        await Task.Delay(2500);
        Assert.Single(standIns.Uploaded(), e => (string?)e["attributes"]!["event_name"] == "Boot");
        Assert.Equal(boot, File.ReadAllText(Path.Combine(agent.CachePath, "bootTimeCache")));
    }

    [Fact]
    public async Task UnexpectedShutdownIsReportedOnceForABootWithoutACleanShutdown()
    {
        var boot = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        await using var agent = TestAgent.Create(standIns, $"sysctl key=kern.boottime value={boot}\nshutdown time={boot - 5000}");
        await agent.StartAsync();
        await TestAgent.WaitUntil(() => File.Exists(Path.Combine(agent.CachePath, "unexpectedShutdownBootTimeCache")));
        var events = Path.Combine(agent.Folder, "events.txt");
        async Task Reenable(string lines)
        {
            File.WriteAllText(events, lines);
            agent.ConfigProvider.DeemEnabled = false;
            agent.ConfigProvider.DeemEnabled = true;
            await Task.Delay(2500);
        }

        await Reenable($"sysctl key=kern.boottime value={boot + 60000}\nshutdown time={boot - 5000}\nsysctl key=kern.bootreason value=\"AP Watchdog\"");
        await Reenable($"sysctl key=kern.boottime value={boot + 60000}\nshutdown time={boot - 5000}");
        await Reenable($"sysctl key=kern.boottime value={boot + 120000}\nshutdown time={boot + 90000}");

        var shutdown = Assert.Single(standIns.Uploaded(), e => (string?)e["attributes"]!["event_name"] == "Unexpected Shutdown")["attributes"]!;
        Assert.Equal("AP Watchdog", (string?)shutdown["reason"]);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(boot + 60000), DateTimeOffset.Parse((string)shutdown["trigger_time"]!));
    }

    [Fact]
    public async Task NativeEventsReachTheirHandlersWithEveryField()
    {
        await using var agent = TestAgent.Create(standIns, """
            user type=20 uid=501 sid=7 loginwindow=1 alreadylogon=1 username=alice
            process type=201 processtype=2 pid=12 ppid=1 uid=501 ruid=502 sid=9 exitcode=3 path=/bin/x args=-a,-b username=alice publisher=P version=V
            perf cpuuser=1.5 cputotal=4 gpucount=2 gpu1model=G1 gpu1util=9 memoryusage=2.5 pagingusage=3.5 cputemperature=40 batterycount=3 battery2capacity=77 battery2discharge=1.25
            appchange method=1 path=/A.app name=A shortversion=2.0 copyright=C
            appcrash application=A apppath=/A crashtime=5 version=1 publisher=P user=u moduletimestamp=6 module=M modulepath=/M moduleversion=MV apptimestamp=8
            systemcrash crashpath=/p version=v process=k stacktrace=s crashtime=9
            apphang application=H version=1 apppath=/H publisher=P duration=10
            appunresponsive pid=11 application=U apppath=/U user=u version=2 publisher=P duration=12
            asset memorybytes=13 processor=M1 firmwareversion=F systemtype=T timezone=Z diskfreespace=14.5 diskfreepercentage=15.5
            systemupdate type=0 title=T revision= timestamp=16
            service type=1 timestamp=17 pid=18 servicename=S imagename=I username=N
            resource timestamp=19 cpu=1 memory=2 disk=3 network=4 gpu2=5 gpu2name=GN appcount=2 app1processcount=6 app1disk=7 app1user=U1 app1package=P1
            adapter description=D manufacturer=M model=Mo nictype=Wired physicaladdress=PA
            network type=2 description=D breadcrumb=B physicaladdress=PA nictype=Wireless ipv6enabled=1 ipv6addresses=::1 mode=ax availablemodes=a,b frequency=2.4 channel=6 ssid=S securitystandard=WPA3 txlinkspeed=20 rxlinkspeed=21 txavgbps=22 rxavgbps=23 signalquality=24 rssi=25
            """);
        var hooks = agent.Services.GetRequiredService<INativeEventHooks>();
        var received = new List<object>();
        void Add(object e) { lock (received) received.Add(e); }
        hooks.AddUserEventHandler((_, e) => Add(e));
        hooks.AddProcessEventHandler((_, e) => Add(e));
        hooks.AddDevicePerfEventHandler((_, e) => Add(e));
        hooks.AddAppChangeEventHandler((_, e) => Add(e));
        hooks.AddAppCrashEventHandler((_, e) => Add(e));
        hooks.AddSystemCrashEventHandler((_, e) => Add(e));
        hooks.AddAppHangEventHandler((_, e) => Add(e));
        hooks.AddAppUnresponsiveEventHandler((_, e) => Add(e));
        hooks.AddAssetEventHandler((_, e) => Add(e));
        hooks.AddSystemUpdateEventHandler((_, e) => Add(e));
        hooks.AddServiceEventHandler((_, e) => Add(e));
        hooks.AddResourceConsumerEventHandler((_, e) => Add(e));
        hooks.AddNetworkAdapterEventHandler((_, e) => Add(e));
        hooks.AddNetworkEventHandler((_, e) => Add(e));
        await TestAgent.WaitUntil(() => agent.ConfigProvider.DeemEnabled);
        var loop = agent.Services.GetRequiredService<INativeMainLoopApi>();
        loop.InitMainLoop();
        await TestAgent.WaitUntil(() => received.Count == 14);
        loop.ExitMainLoop();
        T Get<T>() => received.OfType<T>().Single();

        var user = Get<UserEvent>();
        Assert.Equal((UserEventsDefs.UE_LOCK, 501, 7, true, true, "alice"), (user.EventType, user.Uid, user.Sid, user.IsFromLoginWindow, user.IsAlreadyLogon, user.Username));
        var process = Get<ProcessEvent>();
        Assert.Equal((ProcessEventsDefs.PE_PROCESS_ENDED, 2, 12, 1, 501, 502, 9, 3), (process.EventType, process.ProcessType, process.Pid, process.ParentPid, process.Uid, process.Ruid, process.Sid, process.ExitCode));
        Assert.Equal(("/bin/x", "alice", "P", "V"), (process.Path, process.UserName, process.Publisher, process.Version));
        Assert.Equal(new[] { "-a", "-b" }, process.Args);
        var perf = Get<DevicePerfEvent>();
        Assert.Equal((1.5f, 4f, 2, "G1", 9u, 2.5f, 3.5f, 40ul), (perf.CPUUserPercent, perf.CPUTotalTime, perf.GPUPerfInfos.Count, perf.GPUPerfInfos[1].Name, perf.GPUPerfInfos[1].Usage, perf.MemoryUsagePercent, perf.MemoryPagingFileUsage, perf.ThermalZoneInformationZoneTemperature));
        Assert.Equal((3, 77ul, 1.25f), (perf.BatteryPerfInfos.Count, perf.BatteryPerfInfos[2].RemainingCapacity, perf.BatteryPerfInfos[2].DischargeRate));
        var change = Get<AppChangeEvent>();
        Assert.Equal((1, "/A.app", "A", "2.0", "C"), (change.Method, change.AppPath, change.AppProductName, change.Version, change.CopyRight));
        var crash = Get<AppCrashEvent>();
        Assert.Equal(("A", "/A", 5ul, "1", "P", "u", 6ul, "M", "/M", "MV", 8ul), (crash.Application, crash.AppPath, crash.CrashTime, crash.AppVersion, crash.AppPublisher, crash.User, crash.ModuleTimestamp, crash.Module, crash.ModulePath, crash.ModuleVersion, crash.AppTimestamp));
        var systemCrash = Get<SystemCrashEvent>();
        Assert.Equal(("/p", "v", "k", "s", 9ul), (systemCrash.CrashPath, systemCrash.Version, systemCrash.Process, systemCrash.StackTrace, systemCrash.TriggerTime));
        var hang = Get<AppHangEvent>();
        Assert.Equal(("H", "1", "/H", "P", 10ul), (hang.Application, hang.AppVersion, hang.AppPath, hang.AppPublisher, hang.AppHangDuration));
        var unresponsive = Get<AppUnresponsiveEvent>();
        Assert.Equal((11, "U", "/U", "u", "2", "P", 12ul), (unresponsive.Pid, unresponsive.Application, unresponsive.AppPath, unresponsive.User, unresponsive.AppVersion, unresponsive.AppPublisher, unresponsive.AppUnresponsiveDuration));
        var asset = Get<AssetEvent>();
        Assert.Equal((13ul, "M1", "F", "T", "Z", 14.5, 15.5f), (asset.MemoryBytes, asset.Processor, asset.FirmwareVersion, asset.SystemType, asset.TimeZone, asset.DiskFreeSpace, asset.DiskFreeSpacePercentage));
        var update = Get<SystemUpdateEvent>();
        Assert.Equal(("Patch Install", "T", "Unknown", 16ul), (update.EventName, update.Title, update.RevisionNumber, update.TriggerTime));
        var service = Get<ServiceEvent>();
        Assert.Equal(("Service Removed", 17ul, 18, "S", "I", "N"), (service.GetEventName(), service.TriggerTime, service.Pid, service.ServiceName, service.ImageName, service.UserName));
        var resource = Get<ResourceConsumerEvent>();
        Assert.Equal((19ul, 1f, 2f, 3ul, 4ul, 5f, "GN"), (resource.DeviceConsumerEvent.Timestamp, resource.DeviceConsumerEvent.CpuUsagePercent, resource.DeviceConsumerEvent.MemoryUsagePercent,
            resource.DeviceConsumerEvent.DiskIOBytesPerSec, resource.DeviceConsumerEvent.NetworkInterfaceBytesPerSec, resource.DeviceConsumerEvent.GpuUsagePercent2, resource.DeviceConsumerEvent.GpuName2));
        Assert.Equal((2, 6u, 7ul, "U1", "P1", 19ul), (resource.AppConsumerEvents.Count, resource.AppConsumerEvents[1].ProcessCount, resource.AppConsumerEvents[1].DiskIOBytesPerSec,
            resource.AppConsumerEvents[1].User, resource.AppConsumerEvents[1].PackageName, resource.AppConsumerEvents[1].Timestamp));
        var adapter = Get<NetworkAdapterEvent>();
        Assert.Equal(("D", "M", "Mo", "Wired", "PA"), (adapter.NicDescription, adapter.NicManufacturer, adapter.NicModel, adapter.NicType, adapter.PhysicalAddress));
        var network = Get<NetworkEvent>();
        Assert.Equal(("net_event_l2_reconfigured", "D", "B", "PA", "Wireless", true, "::1"), (network.GetEventName(), network.NicDescription, network.ConnectionBreadcrumb, network.PhysicalAddress, network.NicType, network.Ipv6Enabled, network.Ipv6Addresses));
        Assert.Equal(("ax", "a,b", 2.4f, 6, "S", "WPA3"), (network.Dot11Mode, network.Dot11AvailableModes, network.Dot11Frequency, network.Dot11Channel, network.Dot11Ssid, network.Dot11SecurityStandard));
        Assert.Equal((20ul, 21ul, 22ul, 23ul, 24, 25), (network.L2TxLinkSpeedBitsPs, network.L2RxLinkSpeedBitsPs, network.L2TxAvgBps, network.L2RxAvgBps, network.Dot11SignalQuality, network.Dot11Rssi));
    }
}
