/*
 * Makes JSON text canonical by parsing it as an object, rebuilding it with properties in name
 * order at every nested-object level, and serializing the result with the chosen formatting.
 * Because each level is sorted, two inputs with the same properties in any order produce the same
 * string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Runtime.Serialization.Formatters;

namespace ZALVIRIO.Storage;

public class JsonUtility
{
    public static string NormalizeJsonString(string json, Formatting formatting = Formatting.Indented)
    {
        // JObject.Parse accepts only a JSON object at the top level, so an array or scalar input
        // throws here.
        JObject original = JObject.Parse(json);
        JObject sorted = SortPropertiesAlphabetically(original);

        return JsonConvert.SerializeObject(sorted, formatting, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple
        });
    }
    private static JObject SortPropertiesAlphabetically(JObject original)
    {
        var result = new JObject();

        // Only values that are themselves objects are sorted recursively; objects inside arrays
        // keep their original property order.
        foreach (var property in original.Properties().ToList().OrderBy(p => p.Name))
        {
            if (property.Value is JObject value)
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
