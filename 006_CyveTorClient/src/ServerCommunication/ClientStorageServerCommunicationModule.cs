/*
 * Registers the server HTTP client factory, the shared server request headers and the test server
 * connection with Autofac, each as a single instance per container.
 */
using Autofac;

namespace CyveTor.Client.ServerCommunication
{
    public class ClientStorageServerCommunicationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
            builder.RegisterType<ServerHttpHeaders>().SingleInstance();

            builder.RegisterType<TestServerConnection>().SingleInstance();
        }
    }
}
