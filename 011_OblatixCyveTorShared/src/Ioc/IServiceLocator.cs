using System;

namespace Oblatix.CyveTor.Shared.Ioc
{
    public interface IServiceLocator
    {
        T Get<T>();
        object Get(Type serviceType);
        T GetInstance<T>();
    }
}
