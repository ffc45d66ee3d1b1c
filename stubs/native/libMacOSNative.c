/*
 * Stand-in for libMacOSNative, the macOS library behind the agent's event sources. It is no port
 * of that library: it lets the agent run on Linux, on input a tester writes.
 *
 * The events file named by DEEM_NATIVE_EVENTS holds one line per event or setting:
 *     kind key=value key="value with spaces" ...
 * Lines starting with '#' are comments; "sleep ms=N" pauses the run loop. The settings lines
 * (boot, shutdown, device, sysctl) are read whenever the agent asks for them; every other line is
 * an event, delivered in file order by the run loop that initMainLoop starts, once the callback of
 * its kind is registered. A time that a line leaves out is the delivery time in milliseconds since
 * the epoch (for boot and shutdown: the time of the first question about that file). nativeLog writes to stderr,
 * or to the file named by DEEM_NATIVE_LOG_FILE.
 *
 * Each struct is laid out as its C# declaration in the agent's NativeWrappers and Utils folders.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_FIELDS 64
#define MAX_LINE 8192

typedef struct { char *key; char *value; } field_t;
typedef struct { char kind[32]; int count; field_t fields[MAX_FIELDS]; char buffer[MAX_LINE]; } line_t;

/* ---- structs, as the C# declarations lay them out ---- */
#pragma pack(push, 4)
typedef struct { int32_t eventType, uid, sid; uint8_t isFromLoginWindow, isAlreadyLogon; const char *username; } UserEventData;
typedef struct {
    int32_t eventType, processType, pid, parentId, uid, ruid, sid, exitCode;
    const char *path; int32_t nArgs; const char **args; const char *userName, *publisher, *version;
} ProcessEventData;
typedef struct {
    const char *nicDescription, *nicManufacturer, *nicModel, *nicType, *driverName, *driverProvider, *driverVersion;
    uint64_t driverPublishedDate, driverInstallDate; int32_t driverProblem;
    const char *driverProblemDescription, *physicalAddress;
} NetworkAdapterData;
typedef struct { const char *nicDescription, *l2ConnectionBreadcrumb, *physicalAddress, *nicType; } NetEventCommonData;
typedef struct {
    int32_t ipv4Enabled, ipv4DhcpEnabled, ipv6Enabled, ipv6DhcpEnabled;
    const char *ipv4Addresses, *ipv4DnsServers, *ipv4Gateways, *ipv4DhcpServer;
    const char *ipv6Addresses, *ipv6DnsServers, *ipv6Gateways, *ipv6DhcpServer;
} NetEventIPData;
typedef struct {
    const char *dot11Mode, *dot11AvailableModes, *dot11WifiGeneration; float dot11Frequency; int32_t dot11Channel;
    const char *dot11Ssid, *dot11Bssid, *dot11BssIpv4address, *dot11BssAvailableModes, *dot11BssWifiGeneration;
} NetEventDot11BasicData;
typedef struct { int32_t dot11BssWpsEnabled; const char *dot11BssWpsModes, *dot11AuthType, *dot11Encryption, *dot11SecurityStandard; } NetEventDot11SecurityData;
#pragma pack(pop)

typedef struct { uint64_t txLinkSpeed, rxLinkSpeed, txAvgBps, rxAvgBps; } NetEventL2StatsData;
typedef struct { int32_t signalQuality, rssi, signalNoise; } NetEventDot11StatsData;
typedef struct {
    int32_t eventType; NetEventCommonData common; NetEventIPData ip; NetEventDot11BasicData dot11Basic;
    NetEventDot11SecurityData dot11Security; NetEventL2StatsData l2Stats; NetEventDot11StatsData dot11Stats;
} NetEventL2Data;

typedef struct { float userPercent, idlePercent, systemPercent, totalTime; } CpuUtilizationData;
typedef struct { char model[256]; uint32_t vendorId, deviceId; uint64_t totalMemory; uint32_t integrated, utilization; } GpuUtilizationData;
typedef struct { uint32_t inErrors, outErrors; } NetworkUtilizationData;
typedef struct { uint64_t readFrequency, writeFrequency, readSpeed, writeSpeed; double totalFreeSpaceMBs; } DiskUtilizationData;
typedef struct { uint64_t totalPhysical, committedBytesInUse; float usagePercent, pagingFileUsage; } MemoryUtilizationData;
typedef struct { char serialNo[256]; uint64_t capacityRemaining; float chargeRate, dischargeRate; } BatteryUtilizationData;
typedef struct {
    CpuUtilizationData cpu; uint32_t gpuCount; GpuUtilizationData gpus[3]; NetworkUtilizationData network;
    DiskUtilizationData disk; MemoryUtilizationData memory; uint64_t cpuTemperature; uint32_t batteryCount;
    BatteryUtilizationData batteries[3];
} DevicePerfEventData;

typedef struct { int32_t method; char path[1024], name[256], version[256], shortVersion[256], copyRight[256]; } AppChangeEventData;
typedef struct {
    char application[256], appPath[1024]; uint64_t crashTime; char version[256], publisher[256], user[256];
    uint64_t moduleTimeStamp; char module[256], modulePath[1024], moduleVersion[256]; uint64_t appTimeStamp;
} AppCrashEventData;
typedef struct { const char *crashPath, *version, *process, *stackTrace; uint64_t crashTime; } SystemCrashEventData;
typedef struct { const char *application, *version, *appPath, *publisher; uint64_t duration; } AppHangEventData;
typedef struct { uint64_t memoryBytes; const char *processor, *firmwareVersion, *systemType, *timeZone; double diskFreeSpace; float diskFreeSpacePercentage; } AssetEventData;
typedef struct { int32_t type; const char *title, *revisionNumber; uint64_t timestamp; } SystemUpdateEventData;
typedef struct { int32_t eventType; uint64_t timestamp; int32_t pid; const char *serviceName, *imageName, *userName; } ServiceEventData;
typedef struct {
    uint32_t processCount; float cpuUsagePercent, memoryUsagePercent; uint64_t diskIOBytesPerSec, networkBytesPerSec;
    float gpu0, gpu1, gpu2; const char *user, *packageName;
} AppResourceConsumerData;
typedef struct {
    float cpuUsagePercent, memoryUsagePercent; uint64_t diskIOBytesPerSec, networkBytesPerSec;
    float gpu0, gpu1, gpu2; const char *gpuName0, *gpuName1, *gpuName2;
} DeviceResourceConsumerData;
typedef struct { uint64_t timeStamp; uint32_t appCount; AppResourceConsumerData apps[50]; DeviceResourceConsumerData device; } ResourceConsumerEventData;
typedef struct { char vendor[256], model[256], serial[256], computerName[256], processor[256], systemType[256]; uint64_t memoryBytes; } DeviceInfo;

/* ---- callbacks ---- */
typedef void (*event_cb)(void *data);
typedef void (*logs_cb)(uint32_t level, const char *subsystem, const char *message);

enum { K_USER, K_PROCESS, K_PERF, K_APPCHANGE, K_APPCRASH, K_SYSTEMCRASH, K_APPHANG, K_APPUNRESPONSIVE, K_ASSET,
       K_SYSTEMUPDATE, K_SERVICE, K_RESOURCE, K_ADAPTER, K_NETWORK, K_COUNT };
static const char *kind_names[K_COUNT] = { "user", "process", "perf", "appchange", "appcrash", "systemcrash", "apphang",
    "appunresponsive", "asset", "systemupdate", "service", "resource", "adapter", "network" };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static event_cb callbacks[K_COUNT];
static logs_cb logs_callback;
static pthread_t loop_thread;
static volatile int loop_running;

static void set_callback(int kind, void *cb) { pthread_mutex_lock(&lock); callbacks[kind] = (event_cb)cb; pthread_mutex_unlock(&lock); }

static uint64_t now_millis(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return (uint64_t)tv.tv_sec * 1000 + (uint64_t)tv.tv_usec / 1000;
}

/* ---- parsing ---- */
static int parse_line(const char *text, line_t *line)
{
    char *p;
    memset(line, 0, sizeof(*line));
    strncpy(line->buffer, text, MAX_LINE - 1);
    p = line->buffer;
    while (*p == ' ' || *p == '\t') p++;
    if (*p == '\0' || *p == '\n' || *p == '#') return 0;
    {
        size_t n = strcspn(p, " \t\r\n");
        if (n >= sizeof(line->kind)) n = sizeof(line->kind) - 1;
        memcpy(line->kind, p, n);
        p += strcspn(p, " \t\r\n");
    }
    while (*p && line->count < MAX_FIELDS) {
        field_t *f;
        while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
        if (!*p) break;
        f = &line->fields[line->count++];
        f->key = p;
        p += strcspn(p, "= \t\r\n");
        if (*p != '=') { *p++ = '\0'; f->value = ""; continue; }
        *p++ = '\0';
        if (*p == '"') {
            f->value = ++p;
            p += strcspn(p, "\"");
        } else {
            f->value = p;
            p += strcspn(p, " \t\r\n");
        }
        if (*p) *p++ = '\0';
    }
    return 1;
}

static const char *str(const line_t *line, const char *key, const char *fallback)
{
    for (int i = 0; i < line->count; i++)
        if (strcmp(line->fields[i].key, key) == 0) return line->fields[i].value;
    return fallback;
}

static const char *stri(const line_t *line, const char *prefix, int index, const char *suffix, const char *fallback)
{
    char key[64];
    snprintf(key, sizeof(key), "%s%d%s", prefix, index, suffix);
    return str(line, key, fallback);
}

static int64_t num(const line_t *line, const char *key) { return strtoll(str(line, key, "0"), NULL, 10); }
static uint64_t unum(const line_t *line, const char *key) { return strtoull(str(line, key, "0"), NULL, 10); }
static double real(const line_t *line, const char *key) { return strtod(str(line, key, "0"), NULL); }
static uint64_t time_or_now(const line_t *line, const char *key)
{
    const char *value = str(line, key, NULL);
    return value ? strtoull(value, NULL, 10) : now_millis();
}
static void copy_text(char *target, size_t size, const char *value) { strncpy(target, value, size - 1); target[size - 1] = '\0'; }

/* Finds the first settings line of a kind (and, for sysctl, of a key) in the events file. */
static int find_setting(const char *kind, const char *sysctl_key, line_t *line)
{
    const char *path = getenv("DEEM_NATIVE_EVENTS");
    char text[MAX_LINE];
    FILE *file;
    int found = 0;
    if (!path || !(file = fopen(path, "r"))) return 0;
    while (!found && fgets(text, sizeof(text), file))
        found = parse_line(text, line) && strcmp(line->kind, kind) == 0 &&
                (!sysctl_key || strcmp(str(line, "key", ""), sysctl_key) == 0);
    fclose(file);
    return found;
}

/* ---- delivery ---- */
static void log_to_collector(const char *message)
{
    logs_cb cb;
    pthread_mutex_lock(&lock);
    cb = logs_callback;
    pthread_mutex_unlock(&lock);
    if (cb) cb(2, "libMacOSNative", message);
}

static void deliver(int kind, const line_t *l)
{
    void *data = NULL;
    event_cb cb;
    char message[128];
    switch (kind) {
    case K_USER: {
        static UserEventData d;
        d = (UserEventData){ (int32_t)num(l, "type"), (int32_t)num(l, "uid"), (int32_t)num(l, "sid"),
            (uint8_t)num(l, "loginwindow"), (uint8_t)num(l, "alreadylogon"), str(l, "username", "") };
        data = &d;
        break;
    }
    case K_PROCESS: {
        static ProcessEventData d;
        static const char *args[16];
        static char argbuf[MAX_LINE];
        int n = 0;
        copy_text(argbuf, sizeof(argbuf), str(l, "args", ""));
        for (char *a = strtok(argbuf, ","); a && n < 16; a = strtok(NULL, ",")) args[n++] = a;
        d = (ProcessEventData){ (int32_t)num(l, "type"), (int32_t)num(l, "processtype"), (int32_t)num(l, "pid"),
            (int32_t)num(l, "ppid"), (int32_t)num(l, "uid"), (int32_t)num(l, "ruid"), (int32_t)num(l, "sid"),
            (int32_t)num(l, "exitcode"), str(l, "path", ""), n, args, str(l, "username", ""), str(l, "publisher", ""),
            str(l, "version", "") };
        data = &d;
        break;
    }
    case K_PERF: {
        static DevicePerfEventData d;
        memset(&d, 0, sizeof(d));
        d.cpu = (CpuUtilizationData){ real(l, "cpuuser"), real(l, "cpuidle"), real(l, "cpusystem"), real(l, "cputotal") };
        d.gpuCount = (uint32_t)num(l, "gpucount");
        d.batteryCount = (uint32_t)num(l, "batterycount");
        for (int i = 0; i < 3; i++) {
            copy_text(d.gpus[i].model, sizeof(d.gpus[i].model), stri(l, "gpu", i, "model", ""));
            d.gpus[i].utilization = (uint32_t)strtoul(stri(l, "gpu", i, "util", "0"), NULL, 10);
            copy_text(d.batteries[i].serialNo, sizeof(d.batteries[i].serialNo), stri(l, "battery", i, "serial", ""));
            d.batteries[i].capacityRemaining = strtoull(stri(l, "battery", i, "capacity", "0"), NULL, 10);
            d.batteries[i].chargeRate = strtof(stri(l, "battery", i, "charge", "0"), NULL);
            d.batteries[i].dischargeRate = strtof(stri(l, "battery", i, "discharge", "0"), NULL);
        }
        d.network = (NetworkUtilizationData){ (uint32_t)num(l, "inerrors"), (uint32_t)num(l, "outerrors") };
        d.disk = (DiskUtilizationData){ unum(l, "readfrequency"), unum(l, "writefrequency"), unum(l, "readspeed"),
            unum(l, "writespeed"), real(l, "freespacemb") };
        d.memory = (MemoryUtilizationData){ unum(l, "totalmemory"), unum(l, "committedbytes"), real(l, "memoryusage"),
            real(l, "pagingusage") };
        d.cpuTemperature = unum(l, "cputemperature");
        data = &d;
        break;
    }
    case K_APPCHANGE: {
        static AppChangeEventData d;
        memset(&d, 0, sizeof(d));
        d.method = (int32_t)num(l, "method");
        copy_text(d.path, sizeof(d.path), str(l, "path", ""));
        copy_text(d.name, sizeof(d.name), str(l, "name", ""));
        copy_text(d.version, sizeof(d.version), str(l, "version", ""));
        copy_text(d.shortVersion, sizeof(d.shortVersion), str(l, "shortversion", ""));
        copy_text(d.copyRight, sizeof(d.copyRight), str(l, "copyright", ""));
        data = &d;
        break;
    }
    case K_APPCRASH: {
        static AppCrashEventData d;
        memset(&d, 0, sizeof(d));
        copy_text(d.application, sizeof(d.application), str(l, "application", ""));
        copy_text(d.appPath, sizeof(d.appPath), str(l, "apppath", ""));
        d.crashTime = time_or_now(l, "crashtime");
        copy_text(d.version, sizeof(d.version), str(l, "version", ""));
        copy_text(d.publisher, sizeof(d.publisher), str(l, "publisher", ""));
        copy_text(d.user, sizeof(d.user), str(l, "user", ""));
        d.moduleTimeStamp = unum(l, "moduletimestamp");
        copy_text(d.module, sizeof(d.module), str(l, "module", ""));
        copy_text(d.modulePath, sizeof(d.modulePath), str(l, "modulepath", ""));
        copy_text(d.moduleVersion, sizeof(d.moduleVersion), str(l, "moduleversion", ""));
        d.appTimeStamp = unum(l, "apptimestamp");
        data = &d;
        break;
    }
    case K_SYSTEMCRASH: {
        static SystemCrashEventData d;
        d = (SystemCrashEventData){ str(l, "crashpath", ""), str(l, "version", ""), str(l, "process", ""),
            str(l, "stacktrace", ""), time_or_now(l, "crashtime") };
        data = &d;
        break;
    }
    case K_APPHANG: {
        static AppHangEventData d;
        d = (AppHangEventData){ str(l, "application", ""), str(l, "version", ""), str(l, "apppath", ""),
            str(l, "publisher", ""), unum(l, "duration") };
        data = &d;
        break;
    }
    case K_APPUNRESPONSIVE: {
        static struct { int32_t pid; const char *application, *appPath, *user, *version, *publisher; uint64_t duration; } d;
        d.pid = (int32_t)num(l, "pid");
        d.application = str(l, "application", "");
        d.appPath = str(l, "apppath", "");
        d.user = str(l, "user", "");
        d.version = str(l, "version", "");
        d.publisher = str(l, "publisher", "");
        d.duration = unum(l, "duration");
        data = &d;
        break;
    }
    case K_ASSET: {
        static AssetEventData d;
        d = (AssetEventData){ unum(l, "memorybytes"), str(l, "processor", ""), str(l, "firmwareversion", ""),
            str(l, "systemtype", ""), str(l, "timezone", ""), real(l, "diskfreespace"), real(l, "diskfreepercentage") };
        data = &d;
        break;
    }
    case K_SYSTEMUPDATE: {
        static SystemUpdateEventData d;
        d = (SystemUpdateEventData){ (int32_t)num(l, "type"), str(l, "title", ""), str(l, "revision", ""),
            time_or_now(l, "timestamp") };
        data = &d;
        break;
    }
    case K_SERVICE: {
        static ServiceEventData d;
        d = (ServiceEventData){ (int32_t)num(l, "type"), time_or_now(l, "timestamp"), (int32_t)num(l, "pid"),
            str(l, "servicename", ""), str(l, "imagename", ""), str(l, "username", "") };
        data = &d;
        break;
    }
    case K_RESOURCE: {
        static ResourceConsumerEventData d;
        memset(&d, 0, sizeof(d));
        d.timeStamp = time_or_now(l, "timestamp");
        d.appCount = (uint32_t)num(l, "appcount");
        for (uint32_t i = 0; i < d.appCount && i < 50; i++) {
            AppResourceConsumerData *a = &d.apps[i];
            a->processCount = (uint32_t)strtoul(stri(l, "app", (int)i, "processcount", "0"), NULL, 10);
            a->cpuUsagePercent = strtof(stri(l, "app", (int)i, "cpu", "0"), NULL);
            a->memoryUsagePercent = strtof(stri(l, "app", (int)i, "memory", "0"), NULL);
            a->diskIOBytesPerSec = strtoull(stri(l, "app", (int)i, "disk", "0"), NULL, 10);
            a->networkBytesPerSec = strtoull(stri(l, "app", (int)i, "network", "0"), NULL, 10);
            a->user = stri(l, "app", (int)i, "user", "");
            a->packageName = stri(l, "app", (int)i, "package", "");
        }
        d.device = (DeviceResourceConsumerData){ real(l, "cpu"), real(l, "memory"), unum(l, "disk"), unum(l, "network"),
            real(l, "gpu0"), real(l, "gpu1"), real(l, "gpu2"), str(l, "gpu0name", ""), str(l, "gpu1name", ""),
            str(l, "gpu2name", "") };
        data = &d;
        break;
    }
    case K_ADAPTER: {
        static NetworkAdapterData d;
        d = (NetworkAdapterData){ str(l, "description", ""), str(l, "manufacturer", ""), str(l, "model", ""),
            str(l, "nictype", ""), str(l, "drivername", ""), str(l, "driverprovider", ""), str(l, "driverversion", ""),
            unum(l, "driverpublished"), unum(l, "driverinstalled"), (int32_t)num(l, "driverproblem"),
            str(l, "driverproblemdescription", ""), str(l, "physicaladdress", "") };
        data = &d;
        break;
    }
    case K_NETWORK: {
        static NetEventL2Data d;
        memset(&d, 0, sizeof(d));
        d.eventType = (int32_t)num(l, "type");
        d.common = (NetEventCommonData){ str(l, "description", ""), str(l, "breadcrumb", ""), str(l, "physicaladdress", ""),
            str(l, "nictype", "") };
        d.ip.ipv4Enabled = (int32_t)num(l, "ipv4enabled");
        d.ip.ipv6Enabled = (int32_t)num(l, "ipv6enabled");
        d.ip.ipv4Addresses = str(l, "ipv4addresses", "");
        d.ip.ipv6Addresses = str(l, "ipv6addresses", "");
        d.dot11Basic.dot11Mode = str(l, "mode", "");
        d.dot11Basic.dot11AvailableModes = str(l, "availablemodes", "");
        d.dot11Basic.dot11Frequency = strtof(str(l, "frequency", "0"), NULL);
        d.dot11Basic.dot11Channel = (int32_t)num(l, "channel");
        d.dot11Basic.dot11Ssid = str(l, "ssid", "");
        d.dot11Security.dot11SecurityStandard = str(l, "securitystandard", "");
        d.l2Stats = (NetEventL2StatsData){ unum(l, "txlinkspeed"), unum(l, "rxlinkspeed"), unum(l, "txavgbps"), unum(l, "rxavgbps") };
        d.dot11Stats = (NetEventDot11StatsData){ (int32_t)num(l, "signalquality"), (int32_t)num(l, "rssi"), (int32_t)num(l, "signalnoise") };
        data = &d;
        break;
    }
    }
    pthread_mutex_lock(&lock);
    cb = callbacks[kind];
    pthread_mutex_unlock(&lock);
    if (cb) {
        cb(data);
        snprintf(message, sizeof(message), "delivered %s event", kind_names[kind]);
        log_to_collector(message);
    }
}

static void *run_loop(void *unused)
{
    const char *path = getenv("DEEM_NATIVE_EVENTS");
    char text[MAX_LINE];
    static line_t line;
    FILE *file;
    (void)unused;
    if (!path || !(file = fopen(path, "r"))) return NULL;
    while (loop_running && fgets(text, sizeof(text), file)) {
        int kind = -1;
        if (!parse_line(text, &line)) continue;
        if (strcmp(line.kind, "sleep") == 0) { usleep((useconds_t)num(&line, "ms") * 1000); continue; }
        for (int k = 0; k < K_COUNT; k++)
            if (strcmp(line.kind, kind_names[k]) == 0) kind = k;
        if (kind < 0) continue;
        for (;;) {
            event_cb cb;
            pthread_mutex_lock(&lock);
            cb = callbacks[kind];
            pthread_mutex_unlock(&lock);
            if (cb || !loop_running) break;
            usleep(10000);
        }
        if (loop_running) deliver(kind, &line);
    }
    fclose(file);
    return NULL;
}

/* ---- exports ---- */
EXPORT void initMainLoop(void)
{
    if (loop_running) return;
    loop_running = 1;
    pthread_create(&loop_thread, NULL, run_loop, NULL);
}

EXPORT void exitMainLoop(void)
{
    if (!loop_running) return;
    loop_running = 0;
    pthread_join(loop_thread, NULL);
}

EXPORT void nativeLog(uint32_t level, const char *subsystem, const char *category, const char *message)
{
    const char *path = getenv("DEEM_NATIVE_LOG_FILE");
    FILE *out = path ? fopen(path, "a") : stderr;
    size_t length = strlen(message);
    (void)category;
    if (!out) return;
    while (length > 0 && (message[length - 1] == '\n' || message[length - 1] == '\r')) length--;
    fprintf(out, "native log [%u] %s: %.*s\n", level, subsystem, (int)length, message);
    if (path) fclose(out); else fflush(out);
}

#define REGISTER(name, kind) \
    EXPORT void register##name##Callback(void *cb) { set_callback(kind, cb); } \
    EXPORT void unregister##name##Callback(void) { set_callback(kind, NULL); }
REGISTER(UserEvents, K_USER)
REGISTER(ProcessEvents, K_PROCESS)
REGISTER(DevicePerfEvents, K_PERF)
REGISTER(AppChangeEvents, K_APPCHANGE)
REGISTER(AppCrashEvents, K_APPCRASH)
REGISTER(SystemCrashEvents, K_SYSTEMCRASH)
REGISTER(AppHangEvents, K_APPHANG)
REGISTER(AppUnresponsiveEvents, K_APPUNRESPONSIVE)
REGISTER(AssetEvents, K_ASSET)
REGISTER(SystemUpdateEvents, K_SYSTEMUPDATE)
REGISTER(ServiceEvents, K_SERVICE)
REGISTER(ResourceConsumerEvents, K_RESOURCE)

/* The extra arguments (cache folder, intervals) of the register calls are ignored: events come from the file. */
EXPORT void registerNetEventsCallback(void *adapterCb, void *networkCb, double refresh, double stats, double connectionDelay, double statsDelay)
{
    (void)refresh; (void)stats; (void)connectionDelay; (void)statsDelay;
    set_callback(K_ADAPTER, adapterCb);
    set_callback(K_NETWORK, networkCb);
}

EXPORT void unregisterNetEventsCallback(void)
{
    set_callback(K_ADAPTER, NULL);
    set_callback(K_NETWORK, NULL);
}

EXPORT void registerLogsCollectorCallback(logs_cb cb) { pthread_mutex_lock(&lock); logs_callback = cb; pthread_mutex_unlock(&lock); }
EXPORT void unregisterLogsCollectorCallback(void) { registerLogsCollectorCallback(NULL); }

/*
 * Boot and shutdown times from the "boot" and "shutdown" lines; a line without time= gives the time
 * of the first question about that events file.
 */
typedef struct { char events_path[1024]; uint64_t time; } first_asked_t;

static int setting_time(const char *kind, first_asked_t *first_asked, uint64_t *time)
{
    line_t line;
    const char *path = getenv("DEEM_NATIVE_EVENTS");
    if (!find_setting(kind, NULL, &line)) return 0;
    if (strcmp(first_asked->events_path, path) != 0) {
        copy_text(first_asked->events_path, sizeof(first_asked->events_path), path);
        first_asked->time = now_millis();
    }
    *time = str(&line, "time", NULL) ? unum(&line, "time") : first_asked->time;
    return 1;
}

EXPORT int getBootTime(uint64_t *time)
{
    static first_asked_t first_asked;
    return setting_time("boot", &first_asked, time);
}

EXPORT int getShutdownTime(uint64_t *time)
{
    static first_asked_t first_asked;
    return setting_time("shutdown", &first_asked, time);
}

EXPORT int getDeviceInfo(DeviceInfo *info)
{
    line_t line;
    memset(info, 0, sizeof(*info));
    if (!find_setting("device", NULL, &line)) return 0;
    copy_text(info->vendor, sizeof(info->vendor), str(&line, "vendor", ""));
    copy_text(info->model, sizeof(info->model), str(&line, "model", ""));
    copy_text(info->serial, sizeof(info->serial), str(&line, "serial", ""));
    copy_text(info->computerName, sizeof(info->computerName), str(&line, "computername", ""));
    copy_text(info->processor, sizeof(info->processor), str(&line, "processor", ""));
    copy_text(info->systemType, sizeof(info->systemType), str(&line, "systemtype", ""));
    info->memoryBytes = unum(&line, "memorybytes");
    return 1;
}

/*
 * sysctlbyname for Utils/Sysctl.cs, from "sysctl key=... value=..." lines: kern.boottime is a
 * timeval from a value in milliseconds (falling back to the boot line), every other key a string.
 */
EXPORT int sysctlbyname(const char *name, void *data, size_t *length, void *newp, size_t newlen)
{
    line_t line;
    (void)newp; (void)newlen;
    if (strcmp(name, "kern.boottime") == 0) {
        uint64_t millis;
        struct { int64_t sec, usec; } tv;
        if (find_setting("sysctl", name, &line)) millis = unum(&line, "value");
        else if (!getBootTime(&millis)) return -1;
        tv.sec = (int64_t)(millis / 1000);
        tv.usec = (int64_t)(millis % 1000) * 1000;
        if (*length < sizeof(tv)) return -1;
        memcpy(data, &tv, sizeof(tv));
        *length = sizeof(tv);
        return 0;
    }
    if (!find_setting("sysctl", name, &line)) return -1;
    {
        const char *value = str(&line, "value", "");
        size_t size = strlen(value) + 1;
        if (data) {
            if (*length < size) return -1;
            memcpy(data, value, size);
        }
        *length = size;
    }
    return 0;
}
