namespace EvteTo.Deem.Common.Targets;

public interface IEventRouter
{
    /// <summary>
    /// Router entry point.
    /// Routes event to available forwarder in the order they are registered.
    /// Returns true if event is routed, otherwise false.
    /// </summary>
    /// <param name="logName"></param>
    /// <param name="action"></param>
    /// <param name="intelligenceEvent"></param>
    /// <returns></returns>
    bool TryRouteToForwarder(string logName, string action, IIntelligenceEvent intelligenceEvent);
}
