namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Answer of the token endpoint (resource owner password credentials grant).
    /// </summary>
    public class V3RopcgResponseResource
    {
        public string Token { get; set; }
        public string Error { get; set; }
    }
}
