using System;

namespace Oblatix.CyveTor.Shared.Plugins
{
    /// <summary>
    /// Marks a class the plug-in loader builds once, handing its constructor the services it asks
    /// for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PluginAttribute : Attribute
    {
    }
}
