using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared
{
    public static partial class DynamicSettingsSerializer
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, JsonSettings.Default);
        }

        public static T Deserialize<T>(string content)
        {
            return content == null ? default(T) : JsonConvert.DeserializeObject<T>(content, JsonSettings.Default);
        }
    }
}
