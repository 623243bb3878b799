using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Databases
{
    public static class DatabaseServiceProviders
    {
        /// <summary>
        /// Finds the [DatabaseServiceProvider] classes of the engine in the loaded assemblies and
        /// lets each register its services; two providers for one database are an error.
        /// </summary>
        public static void RegisterDatabaseServices(this ContainerBuilder builder, string engine)
        {
            var providerTypes = AppDomain.CurrentDomain.GetAssemblies()
                                         .Where(a => !a.IsDynamic)
                                         .SelectMany(a => a.GetTypesOrEmpty())
                                         .Where(t => t.IsClass && !t.IsAbstract && typeof(IDatabaseServiceProvider).IsAssignableFrom(t))
                                         .Select(t => new { Type = t, Attribute = t.GetCustomAttribute<DatabaseServiceProviderAttribute>() })
                                         .Where(p => p.Attribute != null && string.Equals(p.Attribute.Engine, engine, StringComparison.OrdinalIgnoreCase))
                                         .ToArray();

            var duplicate = providerTypes.GroupBy(p => p.Attribute.DatabaseName).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new InvalidOperationException($"Multiple '{engine}' service providers for database '{duplicate.Key}': {string.Join(", ", duplicate.Select(p => p.Type.FullName))}");

            foreach (var providerType in providerTypes.OrderBy(p => p.Type.FullName))
                ((IDatabaseServiceProvider)Activator.CreateInstance(providerType.Type)).RegisterServices(builder);
        }
    }
}
