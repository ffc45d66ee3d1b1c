/*
 * Base for data sources that share a data store, config provider and logger. Subclasses supply
 * SourceName and the start, stop and reload steps, and call the protected helpers.
 * InitializeDataSourceAsync finds the configured source whose name matches SourceName and creates
 * its tables in the store. CleanupDataSourceAsync empties the table named by Name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Store;

namespace EvteTo.Deem.Common.DataSource;

public abstract class BaseDataSource : IDataSource
{
    protected ILogger<IDataSource> Logger { get; }
    protected IDeemConfigProvider DeemConfigProvider { get; }
    protected IDataStore DataStore { get; }

    public abstract string SourceName { get; }

    public abstract Task ReloadAsync(CancellationToken cancellationToken);

    public abstract Task StartAsync(CancellationToken cancellationToken);

    public abstract Task StopAsync(CancellationToken cancellationToken);

    protected BaseDataSource(IDataStore dataStore, IDeemConfigProvider deemConfigProvider, ILogger<IDataSource> logger)
    {
        DataStore = dataStore;
        DeemConfigProvider = deemConfigProvider;
        Logger = logger;
    }

    /// <summary>
    /// Cleanup also uses this as the table name to look up and delete from, so a subclass that
    /// keeps this default targets a table called BaseDataSource.
    /// </summary>
    public virtual string Name => "BaseDataSource";

    /// <summary>
    /// Initializes the data store with the table definitions of this data source.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    protected async Task InitializeDataSourceAsync(CancellationToken cancellationToken)
    {
        // Single throws unless exactly one configured source matches, ignoring case. For example,
        // "Apps" matches "apps", but zero matches or two matches raise InvalidOperationException.
        var sourceDefinition = DeemConfigProvider.ExtensionConfig.Sources.Single(x =>
            x.Name.Equals(SourceName, StringComparison.OrdinalIgnoreCase));
        await DataStore.InitializeAsync(sourceDefinition.TableDefinitions, cancellationToken);
    }

    /// <summary>
    /// Called to cleanup data source before shutting down. This method is not guaranteed to be called.
    /// </summary>
    /// <remarks> Ex. when shutdown is requested from osquery </remarks>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    protected async Task CleanupDataSourceAsync(CancellationToken cancellationToken)
    {
        TableDefinition tableDefinition = DeemConfigProvider.ExtensionConfig.FindTableDefinition(Name);

        // With no matching definition, the delete is skipped and only a critical log entry is
        // written.
        if (tableDefinition == null)
        {
            Logger.LogCritical("No table definition for {name}", Name);
            return;
        }

        // There is no WHERE clause, so every row in the table is removed.
        string command = $"DELETE FROM {Name}";
        await DataStore.ExecuteNonQueryAsync(tableDefinition, command, cancellationToken);
    }

    /// <summary>
    /// Logs at debug level only; the context string tags which caller logged the thread details.
    /// </summary>
    protected void LogCurrentThreadInfo(string context)
    {
        var thread = System.Threading.Thread.CurrentThread;
        Logger.LogDebug(
            "[{context}] Thread ID: {ManagedThreadId}, Thread Pool: {IsThreadPoolThread}, Background: {IsBackground}",
            context, 
            thread.ManagedThreadId, 
            thread.IsThreadPoolThread, 
            thread.IsBackground);
    }
}
