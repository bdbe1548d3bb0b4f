/*
 * Produces a canonical text form of a JSON object. The input is parsed, rebuilt with properties in
 * name order at every level of nested objects, and serialized indented. Two objects that differ
 * only in property order therefore give identical strings.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ZALVIRIO.Storage
{
    public class JsonUtility
    {
        /// <summary>
        /// The input must be a JSON object. JObject.Parse throws on a JSON array root or on
        /// malformed text, and nothing here catches that.
        /// </summary>
        public static string NormalizeJsonString(string json)
        {

            // parse the json string into a JObject

            var parsedObject = JObject.Parse(json);

            // order the JObject's properties

            var orderedObject = SortPropertiesAlphabetically(parsedObject);

            // convert the ordered JObject back to a JSON string

            var orderedJson = JsonConvert.SerializeObject(
                 orderedObject,
                 Formatting.Indented,
                 new JsonSerializerSettings()
                 {
                     TypeNameHandling = TypeNameHandling.All,
                     TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
                 });

            return orderedJson;

        }

        private static JObject SortPropertiesAlphabetically(JObject original)
        {

            var result = new JObject();
            // ToList takes a snapshot of the properties before sorting. Names within a JObject are
            // unique, so no ties in the ordering need handling.
            foreach (var property in original.Properties().ToList().OrderBy(p => p.Name))
            {

                var value = property.Value as JObject;

                if (value != null)
                {
                    // if the value is a JObject, recursively sort its properties
                    value = SortPropertiesAlphabetically(value);

                    result.Add(property.Name, value);
                }
                else
                {
                    // Arrays and scalars are copied unchanged. Objects nested inside arrays keep
                    // their original property order.
                    result.Add(property.Name, property.Value);
                }
            }

            return result;
        }
    }
}
