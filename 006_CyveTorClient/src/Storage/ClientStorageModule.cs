/*
 * Registers client storage, tag combination, SSL exception and synchronization types with Autofac.
 */
using Autofac;
using CyveTor.Client.Storage.SslCertificates;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Storage.Timelines;
using CyveTor.Client.TagCombinations;
using CyveTor.Client.TagCombinations.ServerTagCombinations;

namespace CyveTor.Client.Storage
{
	public class ClientStorageModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// Exposed only through its interface, so resolving the concrete type itself would
			// fail.
			builder.RegisterType<TagCombinationListDatabase>().As<ITagCombinationListDatabase>().SingleInstance();
			// Resolvable both as its own type and as each interface it implements, with one shared
			// instance behind all of them.
			builder.RegisterType<ServerTagCombinationListService>().AsSelf().AsImplementedInterfaces().SingleInstance();
			builder.RegisterType<SslCertificateExceptionDatabase>().As<ISslCertificateExceptionDatabase>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<ReplicationServerSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<TagCombinationListCache>().SingleInstance();
			builder.RegisterType<ClientTimelineIndexUpdateService>().SingleInstance();
			// These three have no SingleInstance, so each resolve creates a new object; the index
			// update service they may depend on is still shared.
			builder.RegisterType<ClientTimelineIndexUpdateStartupService>();
			builder.RegisterType<DayStartShiftStartupService>();
			builder.RegisterType<ReplicationServerStartupService>();
		}
	}
}
