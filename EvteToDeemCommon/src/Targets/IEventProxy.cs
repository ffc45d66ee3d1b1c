using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.Targets;

public interface IEventProxy
{
    /// <summary>
    /// Sends the evenData to appropriate Intelligence API.
    /// </summary>
    /// <param name="eventData"></param>
    /// <returns></returns>
    Task<Tuple<bool, HttpResponseMessage>> SendEvent(byte[] eventData);

    /// <summary>
    /// Reset IntelligenceAuthToken from cache
    /// </summary>
    void ResetTokenCache();
}
