/*
 * Exposes an event's contents as a string-to-string dictionary.
 */
using System.Collections.Generic;

namespace EvteTo.Deem.Common.Targets;

public interface IIntelligenceEvent
{
    Dictionary<string, string> DataDictionary();
}
