/*
 * Fills an EventDecorationAttributes value through an out parameter; nothing is returned.
 */
namespace EvteTo.Deem.Common.Utils;

public interface IEventDecorationAttributesGetter
{
    void GetDecoration(out EventDecorationAttributes attributes);
}
