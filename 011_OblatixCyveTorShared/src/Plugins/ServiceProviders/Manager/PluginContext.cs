using System;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>
    /// What the loader tells a plug-in about itself.
    /// </summary>
    public class PluginContext
    {
        public PluginContext(PluginDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public PluginDescriptor Descriptor { get; }

        public PluginDescriptor Spec => Descriptor;
    }

    public class PluginDescriptor
    {
        public PluginDescriptor(Type pluginType)
        {
            PluginType = pluginType;
        }

        public Type PluginType { get; }

        public string Name => PluginType.Assembly.GetName().Name;
    }
}
