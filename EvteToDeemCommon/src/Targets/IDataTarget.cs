namespace EvteTo.Deem.Common.Targets;

/// <summary>
/// A destination that events leave the agent through, started and stopped as a module.
/// </summary>
public interface IDataTarget : IDeemModule
{
}
