namespace EvteTo.Deem.Common.Targets;

/// <summary>
/// States of the two-phase dequeue; CanDequeue is 0, the state of a new queue.
/// </summary>
public enum DequeingState
{
    CanDequeue = 0,
    Dequeueing,
    Commiting,
    Aborting
}
