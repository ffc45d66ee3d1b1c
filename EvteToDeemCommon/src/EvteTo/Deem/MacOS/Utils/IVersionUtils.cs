namespace EvteTo.Deem.MacOS.Utils;

/// <summary>
/// The assembly version and the file version come from separate attributes and may differ.
/// </summary>
public interface IVersionUtils
{
    /// <summary>
    /// Get the OS platform description, e.g. "osx11.1-arm64" or "osx10-unknown"
    /// </summary>
    /// <returns>OS platform description string</returns>
    string GetOSPlatform();

    /// <summary>
    /// Get the OS version, e.g. "11.1" or "10.15"
    /// </summary>
    /// <returns>OS version string</returns>
    string GetOSVersion();

    /// <summary>
    /// Get the executing assembly version, e.g. 1.0.1.234
    /// This is the assembly version as generated from git tag and revision number.
    /// </summary>
    /// <returns>The executing assembly version</returns>
    string GetExecutingAssemblyVersion();

    /// <summary>
    /// Get the what's visible in file Information -> Version.
    /// </summary>
    /// <returns></returns>
    string GetFileVersion();

    /// <summary>
    /// Return string with version and other properties, for logging
    /// </summary>
    /// <returns></returns>
    string GetFormattedVersionInfo();
}
