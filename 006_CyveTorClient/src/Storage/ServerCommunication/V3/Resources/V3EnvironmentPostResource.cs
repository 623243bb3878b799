namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3EnvironmentPostResource
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
    }
}
