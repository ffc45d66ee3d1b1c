/*
 * Asynchronously supplies the current remote configuration object on request.
 */
using System.Threading.Tasks;

namespace EvteTo.Deem.Common;

public interface IDeemRemoteConfigProvider
{
    Task<DeemRemoteConfig> GetConfig();
}
