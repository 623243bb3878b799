using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Json
{
    public static partial class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings();
    }
}
