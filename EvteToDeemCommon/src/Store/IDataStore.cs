/*
 * Describes a table-keyed asynchronous store. Tables are set up from definitions, and rows are
 * then inserted, queried as lists of string dictionaries, counted, deleted by key, or changed by
 * raw command text. Every call after initialization takes the TableDefinition that names its
 * target, plus a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;

namespace EvteTo.Deem.Common.Store;

public interface IDataStore
{
    Task InitializeAsync(IEnumerable<TableDefinition> tableDefinitions, CancellationToken cancellationToken);
    Task InsertAsync(TableDefinition tableDefinition, IDictionary<string, object> data, CancellationToken cancellationToken);
    Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, CancellationToken cancellationToken);
    Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, CancellationToken cancellationToken);
    Task VacuumAsync(TableDefinition tableDefinition, CancellationToken cancellationToken);
    Task DeleteAsync(TableDefinition tableDefinition, List<string> keyList, CancellationToken cancellationToken);
    Task<int> GetRowCountAsync(TableDefinition tableDefinition, CancellationToken cancellationToken);
}
