/*
 * Deserialises a JSON string into T using Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace APICommon.Common
{
    public static class JSONHelper
    {
        public static T ParseAndCastJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
