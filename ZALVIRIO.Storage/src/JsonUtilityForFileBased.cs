/*
 * Produces a canonical form of a JSON object: keys are sorted alphabetically at every nested
 * object level and the result is written indented, so equal content yields equal text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Runtime.Serialization.Formatters;

namespace ZALVIRIO.Storage
{
    public class JsonUtility
    {
        public static string NormalizeJsonString(string json)
        {
            // Parse throws for input that isn't a JSON object.
            var jobj = JObject.Parse(json);
            var sortedObj = SortPropertiesAlphabetically(jobj);
            return JsonConvert.SerializeObject(sortedObj, 
                Newtonsoft.Json.Formatting.Indented, 
                new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple });
        }

        private static JObject SortPropertiesAlphabetically(JObject original)
        {
            var result = new JObject();

            // Sorts with OrderBy and the default string comparer, so {b:1,a:{d:2,c:3}} becomes
            // {a:{c:3,d:2},b:1}; arrays and other values are kept as they are.
            foreach (JProperty property in original.Properties().ToList().OrderBy(p => p.Name))
            {
                var value = property.Value as JObject;

                if (value != null)
                {
                    value = SortPropertiesAlphabetically(value);
                    result.Add(property.Name, value);
                }
                else
                {
                    result.Add(property.Name, property.Value);
                }
            }

            return result;
        }
    }
}
