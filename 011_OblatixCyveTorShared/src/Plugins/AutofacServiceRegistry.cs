using Autofac;

namespace Oblatix.CyveTor.Shared.Plugins
{
    /// <summary>
    /// Adds what a plug-in registers to the built container at once, so it can be resolved right
    /// after.
    /// </summary>
    public class AutofacServiceRegistry : IServiceRegistry
    {
        private readonly IContainer _container;

        public AutofacServiceRegistry(IContainer container)
        {
            _container = container;
        }

        public void RegisterInstance<T>(T instance) where T : class
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(instance).As<T>();
            builder.Update(_container);
        }

        public void RegisterInstance<T>() where T : class
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<T>().AsSelf().SingleInstance();
            builder.Update(_container);
        }
    }
}
