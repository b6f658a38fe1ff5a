using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelneLia.Models
{
    /// <summary>
    /// Root object that ScheduledTaskSerializer writes and reads.
    /// </summary>
    [DataContract]
    public sealed class ScheduledTaskCollection
    {
        /// <summary>
        /// Deserialization skips constructors and initializers, so Items is null when the JSON
        /// lacks it.
        /// </summary>
        [DataMember]
        public List<ScheduledTaskDefinition> Items { get; set; } = new List<ScheduledTaskDefinition>();
    }
}
