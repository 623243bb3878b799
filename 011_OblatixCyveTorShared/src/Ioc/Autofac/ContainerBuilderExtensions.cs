using System.Reflection;
using global::Autofac;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac
{
    public static partial class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers every Autofac module the assembly defines.
        /// </summary>
        public static void RegisterAssemblyModules(ContainerBuilder containerBuilder, Assembly assembly)
        {
            global::Autofac.ModuleRegistrationExtensions.RegisterAssemblyModules(containerBuilder, assembly);
        }
    }
}
