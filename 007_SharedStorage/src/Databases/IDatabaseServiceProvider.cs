/*
 * Lets a database backend register its services into an Autofac container builder.
 */
using Autofac;

namespace Shared.Storage.Databases
{
	public interface IDatabaseServiceProvider
	{
		void RegisterServices(ContainerBuilder containerBuilder);
	}
}
