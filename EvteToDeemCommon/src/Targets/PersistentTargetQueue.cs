/*
 * Keeps events in a "logs" table of the data store and hands them out in batches as a formatted
 * byte buffer. Enqueue passes each event through the event processor and stores the accepted ones
 * as JSON under a key built from the UTC second and a counter. BeginDequeue reads the oldest rows
 * by key, drops expired ones and formats the rest; CommitDequeue then deletes those rows, while
 * AbortDequeue leaves them for the next read. An interlocked state value enforces the order begin,
 * then commit or abort. Purge, CleanExpiredRecords and DoVacuum bound the table's size and age,
 * and disabling Deem empties it.
 */
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Store;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace EvteTo.Deem.Common.Targets
{
    /// <summary>
    /// The only state shared between calls is the table definition, the dequeue state, the key
    /// counter, the keys of the open batch, the last batch size and the expiry date.
    /// </summary>
    public class PersistentTargetQueue : ITargetQueue
    {
        private const string DBTablesLogs = "logs";
        /// <summary>
        /// Every key starts with this value plus "_r_", so text comparisons on the key compare the
        /// seconds part next.
        /// </summary>
        private const string IndexName = "_quentin";

        private readonly IEventProcessor eventProcessor;
        private readonly ITargetFormatter targetFormatter;
        private readonly IDeemConfigProvider deemConfigProvider;
        private readonly IDataStore dataStore;
        private readonly ILogger<PersistentTargetQueue> logger;
        private TableDefinition tableDefinition;
        /// <summary>
        /// Holds a DequeingState as an int so Interlocked can switch it atomically; it starts at 0.
        /// </summary>
        private int dequeState;
        /// <summary>
        /// Grows by one for each stored event and is never reset, so two events stored in the same
        /// second still get different keys.
        /// </summary>
        private long logIndex;
        /// <summary>
        /// Keys handed out by the open batch; CommitDequeue deletes them, and AbortDequeue and a
        /// discarded batch empty the list.
        /// </summary>
        private readonly List<string> dequeuedKeys = new List<string>();

        /// <summary>
        /// Counts every row the last BeginDequeue read, expired rows included.
        /// </summary>
        private int lastDequeueSize;

        /// <summary>
        /// Starts at the epoch, so until CleanExpiredRecords sets it, only DeemEnabledTimestamp
        /// limits expiry in CheckEventExpiration.
        /// </summary>
        private DateTime expiredDate = DateTime.UnixEpoch;

        public PersistentTargetQueue(
            IEventProcessor eventProcessor,
            ITargetFormatter targetFormatter,
            IDeemConfigProvider deemConfigProvider,
            IDataStore dataStore,
            ILogger<PersistentTargetQueue> logger
            )
        {
            this.eventProcessor = eventProcessor;
            this.targetFormatter = targetFormatter;
            this.deemConfigProvider = deemConfigProvider;
            this.dataStore = dataStore;
            this.logger = logger;

            // Blocks until the table is set up; InitDataStore logs its own errors, so the
            // constructor completes even if setup fails.
            this.InitDataStore(CancellationToken.None).Wait();

            // Only a change to disabled has an effect; ClearQueue catches and logs its own errors,
            // and its task is not awaited.
            this.deemConfigProvider.DeemStatusChanged += (object sender, bool enabled) =>
            {
                if (!enabled)
                {
                    this.logger.LogWarning("Deem is disabled. Clearing the persistent queue...");
                    this.ClearQueue();
                }
            };

            this.eventProcessor.NewEventCreated += (object sender, Dictionary<string, string> e) =>
            {
                // The task from Enqueue is not awaited here; a failure is logged when it ends.
                this.Enqueue("event_processor", "added", e).ContinueWith(
                    task => this.logger.LogError(task.Exception, "Error enqueuing a new event."),
                    TaskContinuationOptions.OnlyOnFaulted);
            };
        }

        public Task Enqueue(string logName, string action, Dictionary<string, string> data)
        {
            // While Deem is disabled the event is dropped before any check, so even an empty log
            // name returns normally.
            if (!this.deemConfigProvider.DeemEnabled) {
                return Task.CompletedTask;
            }
            
            if (string.IsNullOrEmpty(logName))
            {
                throw new System.ArgumentException("Log name cannot be empty");
            }
            // The log name check runs before the async part starts, so the caller gets the
            // exception directly instead of a faulted task.
            return this.EnqueueInternal(logName, action, data);
        }

        public async Task<byte[]> BeginDequeue()
        {
            // Only a queue in CanDequeue can begin; a second BeginDequeue before commit or abort
            // is refused and returns null.
            if (!this.SetDequeingState())
            {
                this.logger.LogError("Dequeuing not possible in current state : {dequeState}", this.dequeState);
                return null;
            }

            var data = new List<Dictionary<string, string>>();
            try
            {
                // Keys start with the fixed prefix and the second of insertion, so sorting by key
                // returns the oldest stored events first.
                string query = $"SELECT key, value FROM {DBTablesLogs} ORDER BY key";

                // A limit of 0 or less reads the whole table as one batch; a limit of 500 appends
                // " LIMIT 500".
                if (this.deemConfigProvider.DeemConfig.VMWForwarderMaxDbLines > 0)
                {
                    query += $" LIMIT {this.deemConfigProvider.DeemConfig.VMWForwarderMaxDbLines}";
                }

                var rows = await this.dataStore.QueryAsync(this.tableDefinition, query, CancellationToken.None);
                // Written with Interlocked because GetLastDequeueSize may read it from another
                // thread.
                Interlocked.Exchange(ref this.lastDequeueSize, rows.Count);

                var expiredKeys = new List<string>();
                foreach (Dictionary<string, string> row in rows)
                {
                    Dictionary<string, string> eventData = JsonConvert.DeserializeObject<Dictionary<string, string>>(row["value"]);
                    // True means the event is still current and goes into the batch.
                    if (this.CheckEventExpiration(eventData))
                    {
                        this.dequeuedKeys.Add(row["key"]);
                        // The value is deserialized a second time, so the batch gets its own
                        // dictionary, separate from the one checked for expiry.
                        data.Add(JsonConvert.DeserializeObject<Dictionary<string, string>>(row["value"]));
                    }
                    else
                    {
                        expiredKeys.Add(row["key"]);
                        //Do not dequeue the expired records
                        var expiredEventDesc = new StringBuilder("Drop the expired event:" + Environment.NewLine);
                        expiredEventDesc.Append(JToken.Parse(row["value"]).ToString(Formatting.Indented));
                        this.logger.LogInformation("{expiredEventDesc}", expiredEventDesc);
                    }
                }

                // Expired rows are deleted now, whether or not the batch is later committed.
                await this.dataStore.DeleteAsync(this.tableDefinition, expiredKeys, CancellationToken.None);

                // The list can be empty when the table is empty or every row was expired.
                byte[] protobuffer = this.targetFormatter.Format(data);

                // Check if protobuffer has exceeded the limit. If exceeded discard the protobuffer and clear dequeuedKeys list
                if (!this.CheckProtobufferMaxSize(protobuffer))
                {
                    // The discarded rows are deleted, so the next dequeue reads the rows after
                    // them. The state stays Dequeueing, so the caller must still commit or abort
                    // before the next BeginDequeue.
                    await this.dataStore.DeleteAsync(this.tableDefinition, this.dequeuedKeys, CancellationToken.None);
                    this.dequeuedKeys.Clear();
                    return null;
                }

                // The state stays Dequeueing until CommitDequeue or AbortDequeue is called.
                return protobuffer;
            }
            catch (System.Exception e)
            {
                // After an exception the state stays Dequeueing and dequeuedKeys keeps any keys
                // added before the failure, so a later commit deletes those rows.
                this.logger.LogError("Error begin dequeuing.");
                this.logger.LogDebug(e, "Error Message: ");
            }

            return null;
        }

        public async Task<bool> CommitDequeue()
        {
            // Commit is allowed only from Dequeueing, that is, after a BeginDequeue that got past
            // its state check.
            if (!this.SetCommitingState())
            {
                this.logger.LogError("Commiting not possible in current state: {dequeState}", this.dequeState);
                return false;
            }

            try
            {
                // The list is empty after a discarded batch or an empty read, and then nothing is
                // deleted.
                await this.dataStore.DeleteAsync(this.tableDefinition, this.dequeuedKeys, CancellationToken.None);
                if (this.dequeuedKeys.Count > 0)
                {
                    this.logger.LogInformation("Committed {dequeuedKeysCount} logs into persistent queue", this.dequeuedKeys.Count);
                }

                return true;
            }
            catch (System.Exception e)
            {
                this.logger.LogError("Error commiting dequeue.");
                this.logger.LogDebug(e, "Error Message: ");
            }
            finally
            {
                // Runs even when the delete throws, so the queue returns to CanDequeue and rows
                // that failed to delete are read again by the next BeginDequeue.
                this.dequeuedKeys.Clear();
                this.EndCommit();
            }

            return false;
        }

        public Task<bool> AbortDequeue()
        {
            if (!this.SetAbortingState())
            {
                this.logger.LogError("Aborting not possible in current state: {dequeState}", this.dequeState);
                return Task.FromResult(false);
            }

            // Abort only forgets the keys; the rows stay in the table and come back in the next
            // batch, while expired rows removed during BeginDequeue stay deleted.
            this.dequeuedKeys.Clear();

            this.EndAbort();
            return Task.FromResult(true);
        }

        public Task<bool> BatchLimitPolicy(int currentBatchSize)
        {
            // True while the batch is below the line limit; with a limit of 0, every batch size of
            // 0 or more returns false.
            return Task.FromResult(currentBatchSize < this.deemConfigProvider.DeemConfig.VMWForwarderMaxDbLines);
        }

        public async Task<bool> QueueSizeExceedsMaxLimit()
        {
            // GetQueueSize returns -1 on failure, which never reaches a non-negative limit. A limit
            // of 0 or less means unlimited, so it is never exceeded.
            return this.deemConfigProvider.DeemConfig.VMWForwarderMaxDbLines > 0 &&
                await this.GetQueueSize() >= this.deemConfigProvider.DeemConfig.VMWForwarderMaxDbLines;
        }

        public Task<int> GetLastDequeueSize()
        {
            // Reads the count set by the last BeginDequeue, or 0 if none has run.
            return Task.FromResult(this.lastDequeueSize);
        }

        /// <summary>
        /// Deletes the oldest rows once the table holds more than maxQueueSize, plus extraSize
        /// more, and returns how many were deleted.
        /// </summary>
        public async Task<int> Purge(int maxQueueSize, int extraSize)
        {
            // Infinite purge
            if (maxQueueSize <= 0)
            {
                this.logger.LogInformation("Persistent queue available space: UNLIMITED logs");
                // A result of 0 here and below means no rows were purged.
                return 0;
            }

            try
            {
                // Get the table row count
                int rowCount = await this.dataStore.GetRowCountAsync(this.tableDefinition, CancellationToken.None);
                this.logger.LogDebug("Persistent queue has {rowCount} logs", rowCount);

                // Check if the rows exceed the limit
                if (rowCount <= maxQueueSize)
                {
                    this.logger.LogInformation("Persistent queue available space: {nums} logs", maxQueueSize - rowCount);
                    return 0;
                }

                // Purge
                this.logger.LogWarning("Persistent maximum size exceeded with: {nums} logs", rowCount - maxQueueSize);

                // For 1,200 rows, a maximum of 1,000 and an extraSize of 100, this removes 300
                // rows.
                int difference = rowCount - maxQueueSize + extraSize;
                // Rows are chosen by _INTERNAL_TIMESTAMP_ here, not by key as in BeginDequeue.
                string purgeQuery = $"SELECT key FROM {DBTablesLogs} ORDER BY _INTERNAL_TIMESTAMP_ LIMIT {difference}";
                List<Dictionary<string, string>> rows = await this.dataStore.QueryAsync(this.tableDefinition, purgeQuery, CancellationToken.None);

                // The actual purging
                List<string> keys = rows.Select(dict => dict["key"]).ToList();
                await this.dataStore.DeleteAsync(this.tableDefinition, keys, CancellationToken.None);

                this.logger.LogDebug("Persistent queue purged {count} logs", keys.Count);

                // Returns the number of keys found, which can be fewer than difference if the
                // table shrank in the meantime.
                return keys.Count;
            }
            catch(System.Exception e)
            {
                this.logger.LogError("Error purging persistent queue.");
                this.logger.LogDebug(e, "Error Message: ");
            }

            // A failure returns 0, the same as when nothing needs purging.
            return 0;
        }

        public async Task<int> CleanExpiredRecords(DateTime expiredDate, int extraHours)
        {
            // Stored before the query runs, so BeginDequeue uses the new date for expiry even if
            // the cleanup below fails.
            this.expiredDate = expiredDate;
            this.logger.LogDebug("Persistent queue clean the logs inserted before {expiredDate}", expiredDate);

            try
            {
                var expiredTimestamp = (long)(expiredDate - DateTime.UnixEpoch).TotalSeconds;
                // Seconds are compared as text after the prefix; a key "..._r_1000_5_legacy" sorts
                // before a cutoff key "..._r_1001".
                string expiredKey = this.GetIndexPrefix() + expiredTimestamp.ToString();
                string cleanQuery = $"SELECT key FROM {DBTablesLogs} WHERE key < '{expiredKey}'";

                List<Dictionary<string, string>> rows = await this.dataStore.QueryAsync(this.tableDefinition, cleanQuery, CancellationToken.None);
                // This query only checks whether any row is older than expiredDate; the delete
                // below uses a wider cutoff.
                if (rows.Count == 0)
                {
                    this.logger.LogDebug("Persistent queue does not have expired logs");
                    return 0;
                }

                // Cleanup more extra expired data
                var extraExpiredTimestamp = (long)(expiredDate.AddHours(extraHours) - DateTime.UnixEpoch).TotalSeconds;
                string extraExpiredKey = this.GetIndexPrefix() + extraExpiredTimestamp.ToString();
                string extraCleanQuery = $"DELETE FROM {DBTablesLogs} WHERE key < '{extraExpiredKey}'";

                // The actual cleaning
                int rowsAffected = await this.dataStore.ExecuteNonQueryAsync(this.tableDefinition, extraCleanQuery, CancellationToken.None);
                this.logger.LogDebug("Persistent queue cleaned {count} expired logs", rowsAffected);

                // Counts the rows the DELETE removed, which can exceed rows.Count because of the
                // wider cutoff.
                return rowsAffected;
            }
            catch (System.Exception e)
            {
                this.logger.LogError("Error cleaning expired records for persistent queue.");
                this.logger.LogDebug(e, "Error Message: ");
            }

            return 0;
        }

        public async Task DoVacuum()
        {
            try
            {
                await this.dataStore.VacuumAsync(this.tableDefinition, CancellationToken.None);
                this.logger.LogDebug("Persistent queue performed vacuum.");
            }
            catch (System.Exception e)
            {
                // A failed vacuum is logged only at debug level and not rethrown.
                this.logger.LogDebug(e, "Failed to vacuum the staging db. ");
            }
        }

        public async Task<int> GetQueueSize()
        {
            try
            {
                return await this.dataStore.GetRowCountAsync(this.tableDefinition, CancellationToken.None);
            }
            catch (System.Exception e)
            {
                this.logger.LogDebug(e, "Failed to get queue size. ");
            }

            // -1 marks a failed count, and QueueSizeExceedsMaxLimit treats it as never over the
            // limit.
            return -1;
        }

        private async Task EnqueueInternal(string logName, string action, Dictionary<string, string> data)
        {
            // The processor decides whether the event is kept; on false nothing is stored, and
            // only "added" actions log the skip.
            bool processResult = await this.eventProcessor.Process(logName, action, data);
            if (!processResult)
            {
                if (action == "added")
                {
                    this.logger.LogWarning("Skipped event: {logName}", logName);
                }

                return;
            }

            var insertData = new Dictionary<string, object>();
            // The key uses UTC time, so its order follows insertion time and not the local clock.
            insertData["key"] = this.GetResultIndex(DateTime.UtcNow);
            insertData["value"] = JsonConvert.SerializeObject(data);
            await this.dataStore.InsertAsync(this.tableDefinition, insertData, CancellationToken.None);
        }

        private async Task InitDataStore(CancellationToken cancellationToken)
        {
            // Every later store call passes this definition; "key" is the primary key and both
            // columns are text.
            this.tableDefinition = new TableDefinition
            {
                Name = DBTablesLogs,
                DataStoreName = "logs.db",
            };

            this.tableDefinition.ColumnDefinitions = new ColumnDefinition[]
            {
                new() { Name = "key", Type = "TEXT", Required = true, PrimaryKey = true },
                new() { Name = "value", Type = "TEXT", Required = true }
            };


            try
            {
                // A failure is only logged as critical; tableDefinition is still set, so later
                // calls keep using it.
                await this.dataStore.InitializeAsync(new[] { this.tableDefinition }, cancellationToken);
            }
            catch (Exception e)
            {
                this.logger.LogCritical(e, message: "Error initializing '{DBTablesLogs}' table.", DBTablesLogs);
            }
        }

        private async Task ClearQueue()
        {
            try
            {
                // Deletes every row whatever the dequeue state; an open batch keeps its keys, and
                // committing it later deletes rows that are already gone.
                string cleanQuery = "DELETE FROM logs";

                await this.dataStore.ExecuteNonQueryAsync(this.tableDefinition, cleanQuery, CancellationToken.None);
            }
            catch (System.Exception e)
            {
                this.logger.LogError("Error clearing the queue.");
                this.logger.LogDebug(e, "Error Message: ");
            }
        }

        private string GetResultIndex(DateTime dateTime)
        {
            var timestamp = (long)(dateTime - DateTime.UnixEpoch).TotalSeconds;
            // With 1000 seconds and a counter of 5 this gives "_quentin_r_1000_5_legacy".
            return this.GetIndexPrefix() + timestamp.ToString() + "_" + Interlocked.Increment(ref this.logIndex).ToString() + "_legacy";
        }

        private string GetIndexPrefix()
        {
            return IndexName + "_r_";
        }

        private bool SetDequeingState()
        {
            // The compare-and-swap makes only one of several concurrent BeginDequeue calls
            // succeed.
            return Interlocked.CompareExchange(ref this.dequeState, (int)DequeingState.Dequeueing, (int)DequeingState.CanDequeue) == (int)DequeingState.CanDequeue;
        }

        private bool SetCommitingState()
        {
            return Interlocked.CompareExchange(ref this.dequeState, (int)DequeingState.Commiting, (int)DequeingState.Dequeueing) == (int)DequeingState.Dequeueing;
        }

        private bool SetAbortingState()
        {
            return Interlocked.CompareExchange(ref this.dequeState, (int)DequeingState.Aborting, (int)DequeingState.Dequeueing) == (int)DequeingState.Dequeueing;
        }

        private void EndCommit()
        {
            // Returns to CanDequeue only from Commiting, so it has no effect in any other state.
            Interlocked.CompareExchange(ref this.dequeState, (int)DequeingState.CanDequeue, (int)DequeingState.Commiting);
        }

        private void EndAbort()
        {
            Interlocked.CompareExchange(ref this.dequeState, (int)DequeingState.CanDequeue, (int)DequeingState.Aborting);
        }

        private bool CheckProtobufferMaxSize(byte[] protobuffer)
        {
            // Returns true if the protobuffer size is not exceeded
            // If exceeded returns false

            // Check protobuffer is not null
            if (protobuffer == null)
            {
                // A null buffer counts as within the limit; BeginDequeue then returns the null as
                // its result.
                return true;
            }

            // Find the length of the protobuffer
            int protobufferLen = protobuffer.Length;

            // Show in KB above 1 KB
            if (protobufferLen > 1024)
            {
                // The shift rounds down to whole kilobytes; 2,500 bytes logs as 2 KB.
                this.logger.LogInformation("SENDING :message size: {size} KB", protobufferLen >> 10);
            }
            else
            {
                this.logger.LogInformation("SENDING :message size is: '{size}' bytes", protobufferLen);
            }

            // If zero, unlimited size is allowed
            if (this.deemConfigProvider.DeemConfig.VMWForwarderMaxBatchSizeMb == 0)
            {
                this.logger.LogInformation("Max batch size Mb is set to UNLIMITED");
                return true;
            }

            this.logger.LogInformation("Max batch size Mb is {VMWForwarderMaxBatchSizeMb} MB", this.deemConfigProvider.DeemConfig.VMWForwarderMaxBatchSizeMb);

            // The limit is compared in bytes. For example, 11,000,000 bytes exceed a limit of 10
            // (10,485,760 bytes).
            if (protobufferLen > (long)this.deemConfigProvider.DeemConfig.VMWForwarderMaxBatchSizeMb << 20)
            {
                this.logger.LogError("Message size is more than the allowed limit ({VMWForwarderMaxBatchSizeMb} MB). Message discarded.", this.deemConfigProvider.DeemConfig.VMWForwarderMaxBatchSizeMb);
                return false;
            }

            return true;
        }

        private bool CheckEventExpiration(Dictionary<string, string> eventData)
        {
            // The cutoff is in milliseconds since the epoch and is the later of expiredDate and
            // the time Deem was enabled.
            double expiredDateTimestamp = expiredDate.Subtract(DateTime.UnixEpoch).TotalMilliseconds;//timestamp from unix epoch to expiredDate
            if (deemConfigProvider.DeemEnabledTimestamp > expiredDateTimestamp)
            {
                expiredDateTimestamp = deemConfigProvider.DeemEnabledTimestamp;
            }

            // Starting at long.MaxValue keeps an event with no parsable time field, since it can
            // never fall below the cutoff.
            long checkTime = long.MaxValue;
            // Uses the earliest value among fields whose name ends in "_time", leaving out the
            // three named fields.
            eventData.Where(item => item.Key.EndsWith("_time")
                    && !item.Key.Equals("last_removal_time")
                    && !item.Key.Equals("app_timestamp")
                    && !item.Key.Equals("module_timestamp"))
                .Select(item => item.Value).ToList()
                .ForEach(timeStr =>
                {
                    if (TryParseTimestamp(timeStr, out long timestamp))
                    {
                        checkTime = timestamp < checkTime ? timestamp : checkTime;
                    }
                });

            // With a cutoff of 5000 and time fields of 6000 and 4000, the minimum 4000 is below
            // the cutoff, so the event is expired.
            return checkTime >= expiredDateTimestamp;
        }

        private bool TryParseTimestamp(string timeStr, out long timestamp)
        {
            timestamp = 0L;
            //parse Unix timestamp
            if (long.TryParse(timeStr, out timestamp))
            {
                return true;
            }

            //parse as DateTime
            if (DateTime.TryParse(timeStr, out var dateTime))
            {
                var unixTimestamp = dateTime.Subtract(DateTime.UnixEpoch);
                timestamp = (long)unixTimestamp.TotalMilliseconds;
                return true;
            }

            return false;
        }
    }
}
