/*
 * Holds the extension's settings, each with a default, plus a set of sources, and finds a table
 * definition by name across the tables of every source.
 */
using System.Linq;
using System.Collections.Generic;

namespace EvteTo.Deem.Common.OsQuery.ExtensionConfig
{
    public class ExtensionConfig
    {
        public string ExtensionName { get; set; } = "EvteTo OsQuery Extension";
        public string ExtensionVersion { get; set; } = "1.0.0";
        public string MinSdkVersion { get; set; } = "0.0.0";
        public string SdkVersion { get; set; } = "3.3.2";
        public string ExtensionSocket { get; set; } = "vmw_osquery.em";
        public string ConfigName { get; set; } = "vmw_ext_config";
        public string LoggerName { get; set; } = "vmw_ext_logger";

        public IEnumerable<SourceDefinition> Sources { get; set; }

        /// <summary>
        /// Scans sources in order and returns the first table whose name matches by exact,
        /// case-sensitive string equality, so later duplicates are never reached; returns null when
        /// no source has it. Sources and each TableDefinitions must be non-null, or enumeration
        /// throws.
        /// </summary>
        public TableDefinition FindTableDefinition(string tableName)
        {
            foreach (var sourceDefinition in Sources)
            {
                var tableDefinition =
                    sourceDefinition.TableDefinitions.FirstOrDefault(td => td.Name == tableName);
                if (tableDefinition != null)
                {
                    return tableDefinition;
                }
            }

            return null;
        }
    }
}
