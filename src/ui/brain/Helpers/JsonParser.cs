using Newtonsoft.Json.Linq;

namespace ui.brain.Helpers
{
    /// <summary>
    /// Reads values of the JSON bodies that the page sends.
    /// </summary>
    public static class JsonParser
    {
        public static string GetString(JObject data, string key, string defaultValue)
        {
            JToken token = data?[key];
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToString();
        }
    }
}
