/*
 * Exposes whether the module is disabled and raises an event when that changes.
 */
using System;

namespace EvteTo.Deem.Common;

public interface IDeemDisablementMonitor
{
    event EventHandler<bool> DisablementStateChanged;

    bool Disabled { get; }
}
