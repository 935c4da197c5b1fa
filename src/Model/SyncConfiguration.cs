/*
 * A message carrying a parent element's guid, object id, stereotype and tag values, with two lists
 * of connections. Each connection links a source Port and a target Port, and each Port holds the
 * same kind of fields plus a name.
 */
using System;
using System.Collections.Generic;

namespace SyncAzureCloud.Model
{
    /// <summary>
    /// Receive information from PrileVan.
    /// </summary>
    public class SyncConfiguration : Message
    {
        public class Port
        {
            public string Name { get; set; }
            public string Guid { get; set; }
            public int ObjectID { get; set; }
            public string Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }
        }

        public class Connection
        {
            public Port Source { get; set; }
            public Port Target { get; set; }
        }

        // Parent element
        public string Guid { get; set; }
        public int ObjectID { get; set; }
        public string Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }

        /// <summary>
        /// Both lists start null until assigned, and nothing in this class fills them.
        /// </summary>
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }
    }
}
