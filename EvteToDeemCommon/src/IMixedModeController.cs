/*
 * Declares one cancellable asynchronous operation that writes a configuration out.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common;

public interface IMixedModeController
{
    Task WriteConfigAsync(CancellationToken cancellationToken);
}
