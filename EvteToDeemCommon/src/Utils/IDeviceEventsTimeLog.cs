/*
 * Try-style getters: each returns success and outputs the boot or shutdown time.
 */
namespace EvteTo.Deem.Common.Utils;

public interface IDeviceEventsTimeLog
{
    bool GetBootTime(out ulong time);
    bool GetShutdownTime(out ulong time);
}
