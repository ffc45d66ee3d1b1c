namespace EvteTo.Deem.Common.Utils;

/// <summary>
/// Callers must check the bool before using value; out parameters are always assigned, found or
/// not.
/// </summary>
public interface ISysctl
{
    /// <summary>
    /// Tells whether the key was found or not.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    bool TryGetTimestampValue(string key, out long value);
    
    /// <summary>
    /// Tells whether the key was found or not.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    bool TryGetStringValue(string key, out string value);
}
