/*
 * Settable description of one table column; the three flags are nullable, so an unset value stays
 * distinct from false.
 */
namespace EvteTo.Deem.Common.OsQuery.ExtensionConfig
{
    public class ColumnDefinition
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Source { get; set; }
        public bool? Index { get; set; }
        public bool? Required { get; set; }
        public bool? PrimaryKey { get; set; }
    }
}
