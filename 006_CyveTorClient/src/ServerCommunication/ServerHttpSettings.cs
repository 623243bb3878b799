using Newtonsoft.Json;

namespace CyveTor.Client.ServerCommunication
{
    public static class ServerHttpSettings
    {
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
