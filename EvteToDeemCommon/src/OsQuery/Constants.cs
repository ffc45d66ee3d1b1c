/*
 * Names the osquery plugin kinds as string constants: config, logger and table.
 */
namespace EvteTo.Deem.Common.OsQuery;

public static class Constants
{
    public const string Config = "config";
    public const string Logger = "logger";
    public const string Table = "table";
}
