/*
 * A message carrying a stereotype, a tag name and value, a routing key, queue and product names,
 * an object id and a list of source/target stereotype pairs.
 */
using System.Collections.Generic;

namespace SyncAzureCloud.Model
{
    public class SyncParameters:Message
    {
        public class PortRule
        {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }

        public string Stereotype { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string RoutingKey { get; set; }
        public int ObjectID { get; set; }
        public string QueueName { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// Starts null until a caller assigns it.
        /// </summary>
        public List<PortRule> PortRules { get; set; }


    }
}
