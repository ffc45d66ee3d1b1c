/*
 * Holds the latest remote configuration and signals subscribers whenever it changes.
 */
using System;

namespace EvteTo.Deem.Common;

public interface IDeemRemoteConfigWatcher
{
    event EventHandler<DeemRemoteConfig> DeemRemoteConfigChanged;
    
    DeemRemoteConfig CurrentDeemRemoteConfig { get; }
}
