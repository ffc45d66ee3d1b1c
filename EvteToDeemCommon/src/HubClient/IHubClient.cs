using System;
using System.Threading.Tasks;

namespace EvteTo.Deem.Common.HubClient;

public interface IHubClient
{
    /// <summary>
    ///     Event is triggered when a new HubSettings value is obtained from the remote HUB2 during initialization.
    /// </summary>
    event EventHandler<HubSettings> NewSettingsDetected;

    /// <summary>
    ///     Current HubSettings value. May be null if the hub client has not been started yet.
    /// </summary>
    HubSettings CurrentHubSettings { get; }

    /// <summary>
    ///     Attempts to perform a checkin, which requests refreshed HubSettings
    /// </summary>
    /// <returns>True if refreshed hub settings were successfully obtained</returns>
    Task<bool> RequestRefreshSettingsAsync();

    /// <summary>
    /// Start and Stop are synchronous; a refresh reports success only through the bool of
    /// RequestRefreshSettingsAsync.
    /// </summary>
    void Start();
    void Stop();
}
