using CyveTor.Client.ServerCommunication.V3.Resources;

namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    public class HomeResource
    {
        public LinkResource[] Links { get; set; }
    }
}
