using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.HubClient;

/// <summary>
/// The caller owns and disposes the transport. A send is followed by a receive for its response,
/// and CloseConnection resets state before a send is retried.
/// </summary>
public interface IHubTransport : IDisposable
{
    /// <summary>
    ///     sends data to HUB
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>success indicator</returns>
    Task<bool> SendAsync(byte[] request, CancellationToken cancellationToken);

    /// <summary>
    ///     receives response from HUB
    /// </summary>
    /// <returns>tuple. success indicator, status code, response</returns>
    Task<(bool Success, int MessageType, string Payload)> ReceiveAsync(CancellationToken cancellationToken);

    /// <summary>
    ///     clean up the transport.
    ///     needs to be called when transport is required to reset, e.g. re-try SendAsync().
    /// </summary>
    public void CloseConnection();
}
