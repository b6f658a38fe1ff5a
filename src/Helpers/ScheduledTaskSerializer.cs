/*
 * Converts a list of scheduled task definitions to and from a JSON string. Both directions wrap
 * the list in a ScheduledTaskCollection and use DataContractJsonSerializer, so the JSON has the
 * same shape either way.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using WelneLia.Models;

namespace WelneLia.Helpers
{
    internal static class ScheduledTaskSerializer
    {
        public static string Serialize(IEnumerable<ScheduledTaskDefinition> tasks)
        {
            var collection = new ScheduledTaskCollection();
            // A null sequence does not throw; the wrapper is serialized with whatever its Items
            // list already holds.
            if (tasks != null)
                collection.Items.AddRange(tasks);

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(ScheduledTaskCollection));
                serializer.WriteObject(stream, collection);
                // DataContractJsonSerializer writes UTF-8 bytes, so the buffer is decoded with the
                // same encoding.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static List<ScheduledTaskDefinition> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<ScheduledTaskDefinition>();

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(ScheduledTaskCollection));
                // A null read result or a null Items list gives an empty list. Malformed JSON
                // still throws from ReadObject.
                return (serializer.ReadObject(stream) as ScheduledTaskCollection)?.Items
                       ?? new List<ScheduledTaskDefinition>();
            }
        }
    }
}
