using System.Collections.Generic;

namespace EvteTo.Deem.Common.Targets;

/// <summary>
/// Changes the passed dictionary in place and returns nothing.
/// </summary>
public interface IEventDecorator
{
    // Decorates an event with additional information
    void Decorate(Dictionary<string, string> attributes);
}
