using System;
using EvteTo.Deem.Common.OsQuery.ExtensionConfig;

namespace EvteTo.Deem.Common.OsQuery;

public interface IDeemConfigProvider : IDeemModule
{
    /// <summary>
    ///     Event to notify when OSx DEEM is enabled or disabled.
    /// </summary>
    event EventHandler<bool> DeemStatusChanged;

    /// <summary>
    /// Public setters let any holder replace the configuration that data sources read at
    /// initialization and cleanup.
    /// </summary>
    DeemConfig DeemConfig { get; set; }

    ExtensionConfig.ExtensionConfig ExtensionConfig { get; set; }

    string OsQueryConfig { get; set; }

    bool DeemEnabled { get; set; }

    long DeemEnabledTimestamp { get; set; }
}
