using Newtonsoft.Json.Linq;

namespace Selrivo.Core.Commom
{
    public static class JSonUtil
    {
        /// <summary>
        /// Converte JSON (texto, JToken ou dicionário com JTokens) em valores do CLR: objetos viram
        /// Dictionary&lt;string, object&gt; e listas viram object[].
        /// </summary>
        public static object DeserializeData(object data)
        {
            switch (data)
            {
                case null:
                    return null;
                case string text:
                    return DeserializeData(JToken.Parse(text));
                case JObject obj:
                    return obj.Properties().ToDictionary(p => p.Name, p => DeserializeData(p.Value));
                case JArray array:
                    return array.Select(DeserializeData).ToArray();
                case JValue value:
                    return value.Value;
                case IDictionary<string, object> dictionary:
                    return dictionary.ToDictionary(p => p.Key, p => p.Value is string ? p.Value : DeserializeData(p.Value));
                default:
                    return data;
            }
        }
    }
}
