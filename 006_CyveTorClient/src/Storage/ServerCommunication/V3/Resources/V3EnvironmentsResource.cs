using CyveTor.Client.ServerCommunication.V3.Resources;

namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3EnvironmentsResource
    {
        public V3EnvironmentResource[] Environments { get; set; }
    }
}
