using System.Threading;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common;

/// <summary>
/// Lifecycle shared by data sources and the config provider: start, reload remote parameters, stop,
/// each cancellable through its token.
/// </summary>
public interface  IDeemModule
{
    /// <summary>
    /// Module name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Start the module
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task StartAsync(CancellationToken cancellationToken);
    
    /// <summary>
    /// Reload all remotelly-configured parameters
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task ReloadAsync(CancellationToken cancellationToken);
    
    /// <summary>
    /// Stop the module
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task StopAsync(CancellationToken cancellationToken);
}
