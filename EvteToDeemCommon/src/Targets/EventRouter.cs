/*
 * Stamps each event with deem_event_time, the current UTC time in Unix milliseconds, and queues
 * its data dictionary on the target queue under its log name and action. TryRouteToForwarder
 * returns true whenever Enqueue returns without throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.Common.Targets
{
    public class EventRouter : IEventRouter
    {
        private readonly ILogger<EventRouter> _logger;
        private readonly ITargetQueue _targetQueue;

        public EventRouter(ITargetQueue targetQueue,
            ILogger<EventRouter> logger)
        {
            this._logger = logger;
            this._targetQueue = targetQueue;
        }

        public bool TryRouteToForwarder(string logName, string action, IIntelligenceEvent intelligenceEvent)
        {
            _logger.LogDebug("Forwarding Event: {LogName} {ActionName}", logName, action);
            // Append the time stamp here.
            var data = intelligenceEvent.DataDictionary();
            data["deem_event_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            _targetQueue.Enqueue(logName, action, data);
            return true;
        }
    }
}
