/*
 * Describes one table by its name, provider, columns, event ids and several naming strings;
 * ExtensionConfig.FindTableDefinition matches it by Name.
 */
using System.Collections.Generic;

namespace EvteTo.Deem.Common.OsQuery.ExtensionConfig
{
    public class TableDefinition
    {
        public string Name { get; set; }
        public string TransformSymbol { get; set; }
        public ProviderDefinition Provider { get; set; }

        public IEnumerable<ColumnDefinition> ColumnDefinitions { get; set; }
        public IEnumerable<int> EventIds { get; set; }
        public string ProviderFilter { get; set; }
        public string NameWithSchemaHash { get; set; }
        public string DataStoreName { get; set; }
    }
}
