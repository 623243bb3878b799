/*
 * Collects assemblies and prebuilt instances through chained With* calls, then Configure builds an
 * Autofac container from them once and wraps it in a service locator. Instances are registered
 * first, followed by the container itself, a single Windows SQLite database provider, SQLite
 * storage and finally the modules of each assembly in the order added. All With* calls must come
 * before Configure, and a second Configure throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Windows;

namespace CyveTor.Client.Win.Migrator.Infrastructure
{
    public class ApplicationConfigurator
    {
        private bool _isConfigured;
        private readonly List<Assembly> _assembles = new List<Assembly>();
        /// <summary>
        /// Keyed by the instance object itself, each mapping to every service type it should be
        /// exposed as.
        /// </summary>
        private readonly Dictionary<object, List<Type>> _instances = new Dictionary<object, List<Type>>();

        public ApplicationConfigurator()
        {
        }

        public ApplicationConfigurator WithAssembly(Assembly assembly)
        {
            // Adding the same assembly twice throws rather than registering its modules twice.
            if (_assembles.Contains(assembly))
                throw new InvalidOperationException($"Assembly '{assembly}' is already registered in the DI container");

            _assembles.Add(assembly);

            return this;
        }

        public ApplicationConfigurator WithInstance(object instance)
        {
            // Exposes the instance only as its concrete runtime type.
            return WithInstance(instance, instance.GetType());
        }

        public ApplicationConfigurator WithInstance<TService>(object instance)
        {
            return WithInstance(instance, typeof(TService));
        }

        public ApplicationConfigurator WithInstance(object instance, params Type[] serviceTypes)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            // Repeat calls for one instance extend a single list: WithInstance<IA>(x) then
            // WithInstance<IB>(x) leads to one registration of x as both IA and IB.
            if (!_instances.TryGetValue(instance, out var types))
            {
                types = new List<Type>();
                _instances.Add(instance, types);
            }

            types.AddRange(serviceTypes);

            return this;
        }

        public IServiceLocator Configure()
        {
            if (_isConfigured)
                throw new InvalidOperationException("This object is already configured.");

            Autofac.IContainer container = null;
            var containerBuilder = new Autofac.ContainerBuilder();

            EnumerableHelper.Each(_instances, o => containerBuilder.RegisterInstance(o.Key).As(o.Value.ToArray()));

            // The lambda captures the local variable, which Build assigns below, so resolving
            // IContainer later yields the built container; ExternallyOwned keeps it from disposing
            // itself.
            containerBuilder.Register(context => container).As<Autofac.IContainer>().SingleInstance().ExternallyOwned();
            containerBuilder.RegisterType<WindowsSQLiteDatabaseProvider>().As<ISQLiteDatabaseProvider>().SingleInstance();
            containerBuilder.RegisterSQLiteStorage();
            // Modules register last; in Autofac the last registration for a service becomes its
            // default, so an assembly module could replace the SQLite provider above.
            ConfigureAssemblyModules(containerBuilder);

            container = containerBuilder.Build();
            // Set only after Build succeeds, so a failed build leaves the configurator able to try
            // again.
            _isConfigured = true;
            return new AutofacServiceLocator(container);
        }

        private void ConfigureAssemblyModules(Autofac.ContainerBuilder containerBuilder)
        {
            foreach (var assembly in _assembles)
            {
                Oblatix.CyveTor.Shared.Ioc.Autofac.ContainerBuilderExtensions.RegisterAssemblyModules(containerBuilder, assembly);
            }
        }
    }
}
