/*
 * Keeps rows for registered tables in SQLite database files under a configured directory, one file
 * per DataStoreName, which several tables may share. InsertAsync only enqueues a row in that
 * table's in-memory queue. The queue is written to the database by a timer every 30 seconds and
 * also at the start of each count, query, non-query, vacuum and delete call, so rows still queued
 * at that moment are written first. Every database operation holds the single dbLock semaphore,
 * and connections are cached per DataStoreName. InitializeAsync must run first: it sets the
 * directory, registers each table's queue and creates missing database files with their schema.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.Common.Store
{
// This class is used to isolate the source code that hasn't been unit tested. This can be removed once all methods are unit tested.
    [ExcludeFromCodeCoverage]
    public class SqliteDataStore : IDataStore
    {
        private const char BlankSpace = ' ';
        /// <summary>
        /// Keyed by DataStoreName, so tables that share a database file also share one connection;
        /// GetConnection adds the entries and nothing here removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, SqliteConnection> dbConnectionMap;
        /// <summary>
        /// Keyed by GetTableDefinitionKey, for example DataStoreName events.db and Name log give
        /// "events.db -&gt; log"; TimerCallback flushes exactly the tables found in this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, TableDefinition> dbDefinitionMap;
        /// <summary>
        /// One queue per registered table under the same key as dbDefinitionMap; InsertAsync fills
        /// it and WriteEventBufferToDatabase drains it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentQueue<IDictionary<string, object>>> dbBufferQueueMap;
        /// <summary>
        /// One semaphore guards every connection and file. SemaphoreSlim is not reentrant, and
        /// InsertAsyncMultiple takes this lock during a flush, so public methods flush before they
        /// acquire it; acquiring it first would make the flush wait on the lock its own caller
        /// holds.
        /// </summary>
        private readonly SemaphoreSlim dbLock = new(1, 1);
        private readonly IOptions<DataStoreOptions> options;
        private readonly ILogger<SqliteDataStore> logger;
        private readonly Timer timer;
        /// <summary>
        /// Maximum keys per DELETE statement in DeleteAsync; each batch becomes one statement with
        /// that many bound parameters.
        /// </summary>
        private readonly int deleteBatchSize = 500;

        /// <summary>
        /// Set by InitializeAsync from DataStoreOptions.Path and null until then; GetConnection
        /// combines it with the file name, so no method that opens a connection may run before
        /// InitializeAsync.
        /// </summary>
        private string? dataStorePath;

        public SqliteDataStore(IOptions<DataStoreOptions> options, ILogger<SqliteDataStore> logger)
        {
            this.options = options;
            this.logger = logger;
            dbConnectionMap = new ConcurrentDictionary<string, SqliteConnection>();
            dbDefinitionMap = new ConcurrentDictionary<string, TableDefinition>();
            dbBufferQueueMap = new ConcurrentDictionary<string, ConcurrentQueue<IDictionary<string, object>>>();
            // The first tick fires immediately and later ones every 30 seconds; a tick that runs
            // before InitializeAsync finds no registered tables and flushes nothing.
            timer = new Timer(TimerCallback, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }

        public async Task InitializeAsync(IEnumerable<TableDefinition> tableDefinitions, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::InitializeAsync");
            // The directory must exist before any database file is checked for or opened below.
            ConfigureDataStorePath(options.Value);

            foreach (var tableDefinition in tableDefinitions)
            {
                // The lock is taken and released once per definition, so timer flushes and other
                // calls can run between two registrations.
                await dbLock.WaitAsync(cancellationToken);
                try
                {
                    // Only tables registered here get a buffer queue and a flush on each timer
                    // tick, whether their database file is new or left from an earlier run.
                    var tableDefinitionKey = GetTableDefinitionKey(tableDefinition);
                    // TryAdd keeps the first definition when the same DataStoreName and Name are
                    // registered twice, and CreateBufferQueue keeps an existing queue, so
                    // repeating initialization does not drop rows already queued.
                    dbDefinitionMap.TryAdd(tableDefinitionKey, tableDefinition);
                    CreateBufferQueue(tableDefinitionKey);
                    // An existing file is used as it is; schema and indexes are created only for a
                    // file that does not exist yet.
                    if (!File.Exists(Path.Combine(dataStorePath!, tableDefinition.DataStoreName)))
                    {
                        await CreateDatabaseWithSchema(tableDefinition, cancellationToken);
                    }
                }
                finally
                {
                    dbLock.Release();
                }
            }
        }

        public Task InsertAsync(TableDefinition tableDefinition, IDictionary<string, object> data, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::InsertAsync Table: {DatastoreName}", tableDefinition.DataStoreName);
            var tableKey = GetTableDefinitionKey(tableDefinition);
            // A table not registered by InitializeAsync has no queue, so its row is dropped with a
            // warning and not written anywhere.
            if (!dbBufferQueueMap.TryGetValue(tableKey, out var tableQueue))
            {
                logger.LogWarning("Buffer queue is not available for {table}", tableKey);
                return Task.CompletedTask;
            }

            // The row reaches SQLite only at the next timer tick or the next count, query,
            // non-query, vacuum or delete call for this table; this method never waits on dbLock.
            tableQueue.Enqueue(data);
            return Task.CompletedTask;
        }

        public async Task<int> GetRowCountAsync(TableDefinition tableDefinition, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::GetRecordCountAsync Table: {DataStoreName}", tableDefinition.DataStoreName);
            var result = 0;
            // Flushes before taking dbLock (see dbLock) so that the count includes rows that were
            // still queued.
            await WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition));
            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var commandText = "SELECT COUNT(*) FROM " + tableDefinition.Name;
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                await using var selectCmd = connection.CreateCommand();

                selectCmd.CommandText = commandText;
                // COUNT(*) comes back as a 64-bit integer; Convert.ToInt32 throws
                // OverflowException if the count exceeds int.MaxValue.
                result = Convert.ToInt32(await selectCmd.ExecuteScalarAsync(cancellationToken));
            }
            finally
            {
                dbLock.Release();
            }

            return result;
        }

        public async Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::QueryAsync Table: {DataStoreName}", tableDefinition.DataStoreName);

            var results = new List<Dictionary<string, string>>();
            // Copy the data from the buffer queue to the table to ensure the results include any data remaining in the buffer.
            await WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition));

            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                await using var selectCmd = connection.CreateCommand();
                // selectStatement runs as given on the connection of the table's database file, so
                // it can read any table stored in that file.
                selectCmd.CommandText = selectStatement;
                await using var reader = await selectCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var row = new Dictionary<string, string>();
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        // Every value is turned into text; SQL NULL reads as DBNull, whose
                        // ToString gives an empty string. A repeated column name in the result
                        // overwrites the earlier value in the same row.
                        row[reader.GetName(index)] = reader.GetValue(index).ToString()!;
                    }

                    results.Add(row);
                }
            }
            finally
            {
                dbLock.Release();
            }

            return results;
        }

        public async Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::ExecuteNonQueryAsync Table: {DataStoreName} Command: {commandText}", tableDefinition.DataStoreName, commandText);
            await WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition));

            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                command.CommandText = commandText;
                // Returns the number of rows SQLite reports as changed by commandText.
                return await command.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                dbLock.Release();
            }
        }

        public async Task VacuumAsync(TableDefinition tableDefinition, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::VacuumAsync Table: {DataStoreName}", tableDefinition.DataStoreName);
            // VACUUM rebuilds the whole database file, so every table that shares this
            // DataStoreName is compacted, not only this one.
            var commandText = "vacuum";
            await WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition));
            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                command.CommandText = commandText;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                dbLock.Release();
            }
        }
        
        public async Task DeleteAsync(TableDefinition tableDefinition, List<string> keyList, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::DeleteAsync Table: {DataStoreName}", tableDefinition.DataStoreName);

            // Returning before any flush or lock means an empty IN () list is never built.
            if (keyList.Count == 0)
            {
                return;
            }

            await WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition));

            var batchKeysList = new List<List<string>>();
            // Example: 1200 keys give the ranges (0, 500), (500, 500) and (1000, 200); Math.Min
            // trims the last batch to the keys that are left.
            for (var i = 0; i < keyList.Count; i += deleteBatchSize)
            {
                batchKeysList.Add(keyList.GetRange(i, Math.Min(deleteBatchSize, keyList.Count - i)));
            }

            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                // All batches share one transaction: if any DELETE throws, CommitAsync is skipped
                // and disposing the uncommitted transaction rolls back the earlier batches.
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                foreach (var batchKeys in batchKeysList)
                {
                    await using var command = CreateBatchDeleteCommand(connection, tableDefinition, batchKeys);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }

                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                dbLock.Release();
            }
        }
        
        private SqliteCommand CreateBatchDeleteCommand(SqliteConnection connection, TableDefinition tableDefinition, List<string> keyList)
        {
            var sqlBuilder = new StringBuilder();
            // Rows are matched on a column literally named key. For three keys the text becomes
            // DELETE FROM t WHERE key IN (@param0,@param1,@param2); and each key is bound to its
            // parameter, not written into the SQL.
            sqlBuilder.Append($"DELETE FROM {tableDefinition.Name} WHERE key IN (");
            var paramNameList = new string[keyList.Count];
            for (var index = 0; index < keyList.Count; index++)
            {
                var paramName = "@param" + index.ToString();
                paramNameList[index] = paramName;
                sqlBuilder.Append(paramName);
                if (index < keyList.Count - 1)
                {
                    sqlBuilder.Append(',');
                }
            }

            sqlBuilder.Append(");");
            var sqlQuery = sqlBuilder.ToString();
            var command = connection.CreateCommand();
            command.CommandText = sqlQuery;
            for (var index = 0; index < keyList.Count; index++)
            {
                command.Parameters.AddWithValue(paramNameList[index], keyList[index]);
            }
            return command;
        }

        private async Task CreateDatabaseWithSchema(TableDefinition tableDefinition, CancellationToken cancellationToken)
        {
            // Runs while InitializeAsync holds dbLock.
            logger.LogDebug("SqliteDataStore::CreateDatabaseWithSchema Table: {DataStoreName}", tableDefinition.DataStoreName);
            var commandText = GetCreateTableSql(tableDefinition);
            var connection = GetConnection(tableDefinition.DataStoreName);
            // Opening a connection in the default mode creates the missing database file; the
            // table and indexes are then created on it.
            await connection.OpenAsync(cancellationToken);

            await using var sqliteSchemaCommand = new SqliteCommand(commandText, connection);
            await sqliteSchemaCommand.ExecuteNonQueryAsync(cancellationToken);

            // This is empty when no column is marked Index, and in that case no index command
            // runs.
            commandText = GetCreateTableIndexesSql(tableDefinition);
            if (!string.IsNullOrEmpty(commandText))
            {
                await using var sqliteIndexesCommand = new SqliteCommand(commandText, connection);
                await sqliteIndexesCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        private async Task InsertAsyncMultiple(TableDefinition tableDefinition, List<IDictionary<string, object>> dataList, CancellationToken cancellationToken)
        {
            logger.LogDebug("SqliteDataStore::InsertAsyncMultiple Table: {DatastoreName}", tableDefinition.DataStoreName);
            // With no rows there is no first row to take column names from, so the method returns
            // without locking.
            if (dataList.Count == 0)
            {
                return;
            }

            // Column names and their order come from the first row only. Every later row must have
            // each of those keys, or the data[parameter.Key] lookup fails (Dictionary throws
            // KeyNotFoundException) before the commit; keys that only later rows have are ignored.
            var firstRow = dataList[0];
            var columnNames = firstRow.Select(x => x.Key);
            var columnNamesString = string.Join(", ", columnNames);
            // Example: keys id and msg give INSERT INTO t (id, msg) VALUES (@id, @msg);.
            var columnValues = "@" + string.Join(", @", columnNames);
            var commandText = $"INSERT INTO {tableDefinition.Name} ({columnNamesString}) VALUES ({columnValues});";

            // The lock is taken only here, after the SQL text is built.
            await dbLock.WaitAsync(cancellationToken);
            try
            {
                var connection = GetConnection(tableDefinition.DataStoreName);
                await connection.OpenAsync(cancellationToken);
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                // One command and its parameters are built once and run again for each row with
                // new values, all inside a single transaction that is committed after the last
                // row.
                using var command = connection.CreateCommand();
                command.CommandText = commandText;
                var parameterDict = new Dictionary<string, SqliteParameter>();

                // Add parameters to the command.
                foreach (var columnName in columnNames)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + columnName;
                    command.Parameters.Add(parameter);
                    parameterDict[columnName] = parameter;
                }

                // Execute the insert command for many times with different values.
                foreach (var data in dataList)
                {
                    foreach (var parameter in parameterDict)
                    {
                        // A null value is bound as DBNull.Value so that SQLite stores NULL.
                        parameter.Value.Value = data[parameter.Key] ?? DBNull.Value;
                    }

                    await command.ExecuteNonQueryAsync(cancellationToken);
                }

                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                dbLock.Release();
            }
        }

        private async Task WriteEventBufferToDatabase(string tableKey)
        {
            // An unregistered key returns after a warning without touching the database.
            if (!dbBufferQueueMap.TryGetValue(tableKey, out var tableQueue))
            {
                logger.LogWarning("Buffer queue is not available for {table}", tableKey);
                return;
            }

            if (!dbDefinitionMap.TryGetValue(tableKey, out var tableDefinition))
            {
                logger.LogWarning("Cannot get definition of table {table}", tableKey);
                return;
            }

            IDictionary<string, object>? data = null;
            var logTableRows = new List<IDictionary<string, object>>();
            // Drains until TryDequeue finds the queue empty; rows enqueued while draining are
            // either taken in this pass or left for the next flush.
            while (tableQueue.TryDequeue(out data))
            {
                if (data != null)
                {
                    logTableRows.Add(data);
                }
            }

            if (logTableRows.Count > 0)
            {
                // The flush passes CancellationToken.None, so it does not observe any caller's
                // token once the rows have been dequeued.
                await InsertAsyncMultiple(tableDefinition, logTableRows, CancellationToken.None);
                logger.LogDebug("Write {count} event data to database.", logTableRows.Count);
            }
        }

        /// <summary>
        /// Create the table creation sql (no indexes)
        /// </summary>
        /// <param name="tableDefinition"> The TableDefinition of the table</param>
        /// <returns>The table creation sql</returns>
        private string GetCreateTableSql(TableDefinition tableDefinition)
        {
            var tableCreateSqlQuery = new StringBuilder();
            tableCreateSqlQuery.Append("CREATE TABLE IF NOT EXISTS ");
            tableCreateSqlQuery.Append(tableDefinition.Name);
            tableCreateSqlQuery.Append(" (");
            foreach (var column in tableDefinition.ColumnDefinitions)
            {
                tableCreateSqlQuery.Append(column.Name);
                tableCreateSqlQuery.Append(BlankSpace);
                tableCreateSqlQuery.Append(column.Type);
                tableCreateSqlQuery.Append(", ");
            }
            // The internal timestamp column always follows the defined columns, which is what each
            // column's trailing ", " leads into. Example: id INTEGER (primary key) and msg TEXT
            // give CREATE TABLE IF NOT EXISTS t (id INTEGER, msg TEXT, _INTERNAL_TIMESTAMP_
            // DATETIME DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (id));
            tableCreateSqlQuery.Append("_INTERNAL_TIMESTAMP_ DATETIME DEFAULT CURRENT_TIMESTAMP");
            // Add the PrimaryKeys
            var primaryKeyColumns = tableDefinition.ColumnDefinitions.Where(x => x.PrimaryKey == true);
            // Several primary key columns form one composite key; when no column is marked, no
            // PRIMARY KEY clause is added.
            if (primaryKeyColumns.Any())
            {
                tableCreateSqlQuery.Append(", PRIMARY KEY (");
                tableCreateSqlQuery.Append(string.Join(", ", primaryKeyColumns.Select(x => x.Name)));
                tableCreateSqlQuery.Append(')');
            }

            tableCreateSqlQuery.Append(");");

            return tableCreateSqlQuery.ToString();
        }

        /// <summary>
        /// Create the table indexes creation sql for rebuilding table (indexes only )
        /// </summary>
        /// <param name="tableDefinition"> The TableDefinition of the table</param>
        /// <returns>index creation sql</returns>
        private string GetCreateTableIndexesSql(TableDefinition tableDefinition)
        {
            var sb = new StringBuilder();
            tableDefinition.ColumnDefinitions.Where(col => col.Index == true).Select(col => col.Name).ToList().ForEach(colName =>
            {
                // The statements are concatenated into one string, for example CREATE INDEX IF NOT
                // EXISTS msg_idx ON t (msg); for each indexed column, and CreateDatabaseWithSchema
                // runs them as one command.
                sb.Append($"CREATE INDEX IF NOT EXISTS {colName}_idx ON {tableDefinition.Name} ({colName});");
            });
            return sb.ToString();
        }

        /// <summary>
        /// Get the SqliteConnection for a certain database. If the connection doesn't exist in the connection map, it will be added to the map after this method is called.
        /// </summary>
        /// <param name="dataStoreName">The datastore name (not the logical name of the resource) of the client.</param>
        /// <returns>The connection for the database file, noted by the dataStoreName.</returns>
        private SqliteConnection GetConnection(string dataStoreName)
        {
            // A connection is created the first time a file is used and reused afterwards; its
            // path is dataStorePath combined with dataStoreName.
            if (!dbConnectionMap.TryGetValue(dataStoreName, out var connection))
            {
                logger.LogDebug("SqliteDataStore::GetConnection Table: {dataStoreName}", dataStoreName);
                var connectionString = Path.Combine(dataStorePath!, dataStoreName);
                connection = new SqliteConnection("DataSource=" + connectionString);
                dbConnectionMap.TryAdd(dataStoreName, connection);
            }

            return connection;
        }

        /// <summary>
        /// Gets the path the write the data store.
        /// </summary>
        private void ConfigureDataStorePath(DataStoreOptions dataStoreOptions)
        {
            dataStorePath = dataStoreOptions.Path;
            if (!Directory.Exists(dataStorePath))
            {
                // CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(dataStorePath);
            }

            logger.LogInformation("DB Path: {dataStorePath}", dataStorePath);
        }

        private void CreateBufferQueue(string tableKey)
        {
            // Create buffer queue.
            if (!dbBufferQueueMap.ContainsKey(tableKey))
            {
                var bufferQueue = new ConcurrentQueue<IDictionary<string, object>>();
                dbBufferQueueMap.TryAdd(tableKey, bufferQueue);
            }
        }

        private string GetTableDefinitionKey(TableDefinition tableDefinition)
        {
            // Combining the file and table names gives a distinct key per pair, so two tables with
            // the same Name in different files get separate queues and definitions.
            return tableDefinition.DataStoreName + " -> " + tableDefinition.Name;
        }

        private void TimerCallback(object? state)
        {
            logger.LogDebug("SqliteDataStore::TimerCallback Write the event buffer to database");
            // ConcurrentDictionary.Values returns a copy, so a table registered while this loop
            // runs is picked up by the next tick.
            foreach (var tableDefinition in dbDefinitionMap.Values)
            {
                // Flushes start without being awaited. They run concurrently and take turns on
                // dbLock; a failed flush is logged when it ends.
                _ = WriteEventBufferToDatabase(GetTableDefinitionKey(tableDefinition)).ContinueWith(
                    task => logger.LogError(task.Exception, "Failed to write the event buffer to database."),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
