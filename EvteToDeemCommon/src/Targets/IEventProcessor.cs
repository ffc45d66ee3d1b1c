using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.Targets;

public interface IEventProcessor
{
    /// <summary>
    /// This event is triggered very time when a new event is received and processed
    /// </summary>
    event EventHandler<Dictionary<string, string>> NewEventCreated;
    
    /// <summary>
    /// Event entry point from osquery. OSx Deem forwards to IntelligenceProcessor.
    /// </summary>
    /// <param name="logName"></param>
    /// <param name="actionName"></param>
    /// <param name="eventData"></param>
    /// <returns></returns>
    Task<bool> Process(string logName, string actionName, Dictionary<string, string> eventData);
}
