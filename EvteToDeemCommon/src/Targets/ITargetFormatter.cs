using System.Collections.Generic;

namespace EvteTo.Deem.Common.Targets;

/// <summary>
/// Serializes a whole batch into a single byte payload.
/// </summary>
public interface ITargetFormatter
{
    /// <summary>
    /// Format the given data into a byte array for consumption by a target.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    byte[] Format(IEnumerable<Dictionary<string, string>> data);
}
