/*
 * Groups named provider and table definitions under one source, whose TableDefinitions
 * ExtensionConfig.FindTableDefinition searches.
 */
using System.Collections.Generic;

namespace EvteTo.Deem.Common.OsQuery.ExtensionConfig
{
    public class SourceDefinition
    {
        public string Name { get; set; }
        public IEnumerable<ProviderDefinition> ProviderDefinitions { get; set; }
        public IEnumerable<TableDefinition> TableDefinitions { get; set; }
    }
}
