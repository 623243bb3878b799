using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Shared.Plugins
{
    /// <summary>
    /// Builds every [Plugin] class of the given assemblies once, through its constructor with the
    /// most parameters: the service registry and the plug-in's context are handed in, every other
    /// parameter is resolved from the container.
    /// </summary>
    public class PluginLoader
    {
        private readonly IContainer _container;
        private readonly IServiceRegistry _serviceRegistry;

        public PluginLoader(IContainer container)
        {
            _container = container;
            _serviceRegistry = new AutofacServiceRegistry(container);
        }

        public object[] LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            return assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(CreatePlugin)
                .ToArray();
        }

        private object CreatePlugin(Type pluginType)
        {
            var constructor = pluginType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => GetArgument(p.ParameterType, pluginType)).ToArray();
            return constructor.Invoke(arguments);
        }

        private object GetArgument(Type parameterType, Type pluginType)
        {
            if (parameterType == typeof(IServiceRegistry))
                return _serviceRegistry;

            if (parameterType == typeof(PluginContext))
                return new PluginContext(new PluginDescriptor(pluginType));

            return _container.Resolve(parameterType);
        }
    }
}
