/*
 * Asynchronously obtains an IntelligenceAuthToken for calls that need one.
 */
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.UemClient;

public interface IIntelligenceAuthTokenProvider
{
    Task<IntelligenceAuthToken> GetIntelligenceAuthToken();
}
