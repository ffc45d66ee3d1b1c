/*
 * Pairs application lifecycle events for each user and process, so that later events can carry
 * timing taken from earlier ones. The pending halves are kept as JSON in a two-column key/value
 * table. Process filters events by field presence and action, then ProcessAddedEvents sends the
 * four application event names to handlers that read, write and delete rows through GetKeyValue,
 * AddKeyValue and DeleteKeyValue. A start record under the Apps_SS prefix is consumed by the
 * matching exit. A foreground record under Apps_FB is consumed by the matching background or exit,
 * which raises NewEventCreated with the computed duration. The table is created and emptied in the
 * constructor, so pairings left by an earlier instance are discarded before any Process call.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;
using EvteTo.Deem.Common.Store;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.Common.Targets
{
    public class DefaultEventProcessor : IEventProcessor
    {
        /// <summary>
        /// Table name, also used with a .db suffix as the data store name in InitDataStore.
        /// </summary>
        private const string DBTableEventMapping = "event_mapping";
        /// <summary>
        /// These four names are the only ones ProcessAddedEvents acts on, and its switch compares
        /// them exactly and case-sensitively.
        /// </summary>
        private const string AppStart = "Application Start";
        private const string AppExit = "Application Exit";
        private const string AppForeground = "Application Foreground";
        private const string AppBackground = "Application Background";

        private readonly IDataStore dataStore;
        private readonly ILogger<DefaultEventProcessor> logger;

        /// <summary>
        /// Built in InitDataStore and passed to every store call; it is assigned before
        /// initialization is attempted, so it is set even when InitializeAsync throws.
        /// </summary>
        private TableDefinition tableDefinition;

        public DefaultEventProcessor(IDataStore dataStore, ILogger<DefaultEventProcessor> logger)
        {
            this.dataStore = dataStore;
            this.logger = logger;

            // Blocks until the table is created and emptied; InitDataStore catches its own
            // exceptions, so a store failure is logged instead of failing construction.
            InitDataStore(CancellationToken.None).Wait();
        }

        /// <summary>
        /// Raised by HandleApplicationEventBackground with the stored foreground record plus its
        /// computed duration_millis, which is an event this class builds itself, not one passed to
        /// Process.
        /// </summary>
        public event EventHandler<Dictionary<string, string>> NewEventCreated;

        /// <summary>
        /// Process events and add/modify fields before sending to intelligence database
        /// Returns true if event is valid and ready for sending, false otherwise
        /// </summary>
        public async Task<bool> Process(string logName, string actionName, Dictionary<string, string> eventData)
        {
            try
            {
                // Events that have both name and type are handled only for the added and snapshot
                // actions; any other action falls through to the final return false.
                if (eventData.ContainsKey("event_name") &&
                    eventData.ContainsKey("event_type"))
                {
                    if (string.Equals("added",
                        actionName,
                        StringComparison.OrdinalIgnoreCase) ||
                        string.Equals("snapshot", actionName, StringComparison.OrdinalIgnoreCase))
                    {
                        return await ProcessAddedEvents(eventData);
                    }
                }
                else
                {
                    // Without an event_name, the presence of event_type alone decides validity and
                    // nothing is stored.
                    if (eventData.ContainsKey("event_type"))
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Fields the handlers index directly, such as user, process_id or trigger_time,
                // land here when missing, as do unparsable times, and the event is then reported
                // invalid.
                logger.LogError("Error processing the log name: {logName}.", logName);
                logger.LogDebug(ex, "Error Message: ");
            }

            return false;
        }

        private async Task InitDataStore(CancellationToken cancellationToken)
        {
            tableDefinition = new TableDefinition
            {
                Name = DBTableEventMapping,
                DataStoreName = DBTableEventMapping + ".db",
            };
            var columnKey = new ColumnDefinition
            {
                Name = "key",
                Type = "TEXT",
                Required = true,
                PrimaryKey = true,
            };
            var columnValue = new ColumnDefinition
            {
                Name = "value",
                Type = "TEXT",
                Required = true,
            };

            // key is the primary key, so each prefix/user/process combination holds at most one
            // row; the handlers delete before inserting to replace it.
            tableDefinition.ColumnDefinitions = [columnKey, columnValue];

            try
            {
                await dataStore.InitializeAsync([tableDefinition], cancellationToken);
                // Emptying the table at startup discards pairings left by a previous run.
                await CleanTable();
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Error initializing 'event_mapping' table.");
            }
        }

        private async Task AddKeyValue(string key, string value)
        {
            logger.LogDebug("Added key: {key}", key);
            var record = new Dictionary<string, object>
            {
                ["key"] = key,
                ["value"] = value,
            };
            await dataStore.InsertAsync(tableDefinition, record, CancellationToken.None);
        }

        private async Task<string> GetKeyValue(string key)
        {
            // Single quotes in the key are doubled so the key stays inside the SQL string literal;
            // when no row matches, an empty string is returned, which callers treat as no pairing.
            string query = $"SELECT value FROM {DBTableEventMapping} WHERE key = '{key.Replace("'", "''")}'";
            var items = await dataStore.QueryAsync(tableDefinition, query, CancellationToken.None);
            if (items.Count < 1)
            {
                return string.Empty;
            }
            else
            {
                return items[0]["value"];
            }
        }

        private async Task DeleteKeyValue(string key)
        {
            string sqlStr = $"DELETE FROM {DBTableEventMapping} WHERE key = '{key.Replace("'", "''")}'";
            await dataStore.ExecuteNonQueryAsync(tableDefinition, sqlStr, CancellationToken.None);
            logger.LogDebug("Deleted key: \"{key}\"", key);
        }

        private async Task CleanTable()
        {
            string sqlStr = $"DELETE FROM {DBTableEventMapping}";
            await dataStore.ExecuteNonQueryAsync(tableDefinition, sqlStr, CancellationToken.None);
            logger.LogDebug("Cleaned up table key \"{DBTableEventMapping}\"", DBTableEventMapping);
        }

        private async Task<bool> ProcessAddedEvents(Dictionary<string, string> eventData)
        {
            string eventName = eventData["event_name"];
            // Names outside the four cases leave valid true, so such events pass through
            // unchanged.
            bool valid = true;

            switch (eventName)
            {
                case AppStart:
                    valid = await HandleApplicationEventStart(eventData);
                    break;
                case AppExit:
                    // Exit first closes any open foreground record for the same user and process,
                    // so its duration event is raised before the exit is matched with its start.
                    await HandleApplicationEventBackground(eventData);
                    valid = await HandleApplicationEventExit(eventData);
                    break;
                case AppForeground:
                    valid = await HandleApplicationEventForeground(eventData);
                    break;
                case AppBackground:
                    valid = await HandleApplicationEventBackground(eventData);
                    break;
            }

            return valid;
        }

        private async Task<bool> HandleApplicationEventStart(Dictionary<string, string> eventData)
        {
            // Keys look like Apps_SS_user1_1234 for user user1 and process 1234; the exit handler
            // builds the same key because GetKeyPrefix maps start and exit to one prefix.
            string key = $"{GetKeyPrefix(AppStart)}_{eventData["user"]}_{eventData["process_id"]}";
            // trigger_time is renamed to create_time before the snapshot is serialized, so the
            // stored JSON carries the create_time that exit and foreground read back.
            eventData["create_time"] = eventData["trigger_time"];
            eventData.Remove("trigger_time");
            string value = Newtonsoft.Json.JsonConvert.SerializeObject(eventData);
            await DeleteKeyValue(key);
            await AddKeyValue(key, value);

            logger.LogInformation("Processing event '{AppStart}'. App: {application}", AppStart, eventData["application"]);

            return true;
        }

        private async Task<bool> HandleApplicationEventForeground(Dictionary<string, string> eventData)
        {
            // An event that already has both activation_time and duration_millis is accepted as it
            // is; this is the shape the background handler raises through NewEventCreated.
            if (eventData.ContainsKey("activation_time") && eventData.ContainsKey("duration_millis"))
            {
                logger.LogInformation("Processing event {AppForeground}. Activation time: {activationTime}. Duration time: {durationMillis}. App: {application}", 
                                      AppForeground,
                                      eventData["activation_time"],
                                      eventData["duration_millis"],
                                      eventData["application"]);
                return true;
            }

            string key = $"{GetKeyPrefix(AppStart)}_{eventData["user"]}_{eventData["process_id"]}";
            string existingValue = await GetKeyValue(key);
            // create_time is copied only when the start record exists; otherwise the stored
            // foreground record has none.
            if (!string.IsNullOrEmpty(existingValue))
            {
                var startEventData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(existingValue);
                eventData["create_time"] = startEventData["create_time"];
            }

            key = $"{GetKeyPrefix(AppForeground)}_{eventData["user"]}_{eventData["process_id"]}";
            eventData["activation_time"] = eventData["trigger_time"];
            eventData.Remove("trigger_time");
            string newValue = Newtonsoft.Json.JsonConvert.SerializeObject(eventData);
            await DeleteKeyValue(key);
            await AddKeyValue(key, newValue);

            logger.LogInformation("Recording event {AppForeground}. Activation time: {activationTime}. App: {application}",
                                  AppForeground,
                                  eventData["activation_time"],
                                  eventData["application"]);

            // False because a foreground event is not sent on its own; it is only stored until a
            // background or exit event completes it.
            return false;
        }

        private async Task<bool> HandleApplicationEventBackground(Dictionary<string, string> eventData)
        {
            string key = $"{GetKeyPrefix(AppBackground)}_{eventData["user"]}_{eventData["process_id"]}";
            string value = await GetKeyValue(key);
            if (!string.IsNullOrEmpty(value))
            {
                var pairEvent = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                // Duration is the background trigger_time minus the stored activation_time,
                // clamped at zero: 5000 and 3000 give 2000, while 2000 and 3000 give 0.
                var durationMillisValue = Math.Max(0, long.Parse(eventData["trigger_time"]) - long.Parse(pairEvent["activation_time"]));
                pairEvent["duration_millis"] = durationMillisValue.ToString();

                await DeleteKeyValue(key);

                this.NewEventCreated?.Invoke(this, pairEvent);
            }

            // Always false, so the background event itself is never sent; only the raised pair
            // event carries its data.
            return false;
        }

        private async Task<bool> HandleApplicationEventExit(Dictionary<string, string> eventData)
        {
            string key = $"{GetKeyPrefix(AppExit)}_{eventData["user"]}_{eventData["process_id"]}";
            string value = await GetKeyValue(key);
            if (!string.IsNullOrEmpty(value))
            {
                var pairEvent = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                // The exit takes app_path and create_time from the start snapshot: with
                // trigger_time 9000 and create_time 1000, up_time_millis is 8000 and end_time is
                // 9000.
                eventData["app_path"] = pairEvent["app_path"];
                var upTimeMillisValue = Math.Max(0, long.Parse(eventData["trigger_time"]) - long.Parse(pairEvent["create_time"]));
                eventData["up_time_millis"] = upTimeMillisValue.ToString();
                eventData["create_time"] = pairEvent["create_time"];
                eventData["end_time"] = eventData["trigger_time"];
                eventData.Remove("trigger_time");

                logger.LogInformation("Processing event {AppExit}. App: {application} up time millis: {millis}", 
                                       AppExit,
                                       eventData["application"],
                                       eventData["up_time_millis"]);
                await DeleteKeyValue(key);
                return true;
            }
            else
            {
                // An exit with no stored start, for example one whose start came before the table
                // was emptied, is logged and reported invalid.
                logger.LogWarning("Mapping key missing from db: {key}", key);
            }

            return false;
        }

        /// <summary>
        /// Start and exit share one prefix and foreground and background share another, which is
        /// how each closing event finds its opening record; any other name throws, but only the
        /// four known names reach this.
        /// </summary>
        private string GetKeyPrefix(string eventName)
        {
            if (string.Equals(eventName, AppStart, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eventName, AppExit, StringComparison.OrdinalIgnoreCase))
            {
                return "Apps_SS";
            }
            else if (string.Equals(eventName, AppForeground, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(eventName, AppBackground, StringComparison.OrdinalIgnoreCase))
            {
                return "Apps_FB";
            }
            else
            {
                throw new NotSupportedException("Unsupported event name");
            }
        }
    }
}
