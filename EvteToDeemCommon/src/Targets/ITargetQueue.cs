using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.Targets;

/// <summary>
/// Dequeue is two-phase: BeginDequeue returns a payload, then exactly one of CommitDequeue removes
/// those items or AbortDequeue leaves them queued.
/// </summary>
public interface ITargetQueue
{
    /// <summary>
    /// Enqueue a item into the target queue
    /// </summary>
    /// <param name="logName"></param>
    /// <param name="action"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    Task Enqueue(string logName, string action, Dictionary<string, string> data);
    
    /// <summary>
    /// Dequeue a item from the target queue
    /// </summary>
    /// <returns></returns>
    Task<byte[]> BeginDequeue();
    
    /// <summary>
    /// Commit the dequeue operation
    /// </summary>
    /// <returns></returns>
    Task<bool> CommitDequeue();
    
    /// <summary>
    /// Abort the dequeue operation
    /// </summary>
    /// <returns></returns>
    Task<bool> AbortDequeue();
    
    /// <summary>
    /// Dequeue some items until render batch limit is reached. Implements SetBatchLimitPolicy API.
    /// </summary>
    /// <param name="currentBatchSize"></param>
    Task<bool> BatchLimitPolicy(int currentBatchSize);
    
    /// <summary>
    /// Dequeue some items if queue size exceed max limit. Only invoked when dequeue operation succeed.
    /// </summary>
    /// <remarks> This check may not cover every case.
    /// As an example: a single event may be very large and may save more space than expected.
    /// </remarks>
    /// <retur>t True if any item (OldestItems) is dequeued, otherwise false.</retur>
    Task<bool> QueueSizeExceedsMaxLimit();
    
    /// <summary>
    /// Dequeue items until queue size is larger than specified maxDbQueueSize + extraSize, or no items to dequeue.
    /// If no items are dequeued, try to clean up DbQueue vacuum first.
    /// </summary>
    /// <param name="maxQueueSize">the target db queue size, using byte as unit</param>
    /// <param name="extraSize">the extra dequeued size, using byte as unit</param>
    /// <returns>total dequeued size</returns>
    Task<int> Purge(int maxQueueSize, int extraSize);
    
    /// <summary>
    /// Clean up expired items in the queue
    /// </summary>
    /// <param name="expiredDate">the expired date</param>
    /// <param name="extraHours">extra hours distance from now</param>
    /// <returns>total dequeued size</returns>
    Task<int> CleanExpiredRecords(DateTime expiredDate, int extraHours);
    
    /// <summary>
    /// Do vacuum on queue database
    /// </summary>
    /// <returns></returns>
    Task DoVacuum();
    
    /// <summary>
    /// Get queue size (byte)
    /// </summary>
    /// <returns></returns>
    Task<int> GetQueueSize();
    
    /// <summary>
    /// Get last batch size (byte) - equals to block size
    /// </summary>
    /// <returns></returns>
    Task<int> GetLastDequeueSize();
}
