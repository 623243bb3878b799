using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    /// <summary>
    /// A change on the wire: the change's own JSON form.
    /// </summary>
    [JsonConverter(typeof(V3ChangeResourceConverter))]
    public class V3ChangeResource
    {
        public V3ChangeResource(JObject value)
        {
            Value = value;
        }

        public JObject Value { get; }

        public static V3ChangeResource Create(Change change)
        {
            return new V3ChangeResource(JObject.FromObject(change));
        }

        public Change CreateChange()
        {
            return Value.ToObject<Change>();
        }

        private class V3ChangeResourceConverter : JsonConverter<V3ChangeResource>
        {
            public override void WriteJson(JsonWriter writer, V3ChangeResource value, JsonSerializer serializer)
            {
                value.Value.WriteTo(writer);
            }

            public override V3ChangeResource ReadJson(JsonReader reader, System.Type objectType, V3ChangeResource existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return new V3ChangeResource(JObject.Load(reader));
            }
        }
    }
}
