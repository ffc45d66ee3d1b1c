/*
 * Adds a source name to a module; BaseDataSource matches it against configured sources.
 */
namespace EvteTo.Deem.Common.DataSource;

public interface IDataSource : IDeemModule
{
    public string SourceName { get; }
}
