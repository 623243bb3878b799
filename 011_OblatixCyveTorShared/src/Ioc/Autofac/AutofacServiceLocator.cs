using System;
using global::Autofac;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac
{
    public class AutofacServiceLocator : IServiceLocator
    {
        private readonly ILifetimeScope _lifetimeScope;

        public AutofacServiceLocator(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }

        public T Get<T>()
        {
            return _lifetimeScope.Resolve<T>();
        }

        public object Get(Type serviceType)
        {
            return _lifetimeScope.Resolve(serviceType);
        }

        public T GetInstance<T>()
        {
            return Get<T>();
        }
    }
}
