/*
 * Pairs a name with a GUID identifier.
 */
using System;

namespace EvteTo.Deem.Common.OsQuery.ExtensionConfig
{
    public class ProviderDefinition
    {
        public Guid Identifier { get; set; }
        public string Name { get; set; }
    }
}
