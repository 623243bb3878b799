/*
 * Autofac registrations for timeline and screenshot synchronization. They cover the factories, the
 * server synchronization service and scheduler, and the master/replica changer with its startup
 * service. They also bind the local and web-backed remote synchronization databases behind their
 * interfaces.
 */
using Autofac;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Storage.Synchronization.Screenshots;

namespace CyveTor.Client.Synchronization
{
    public class SynchronizationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
            // This registration and the interface mapping below carry no lifetime modifier, so
            // each resolve creates a new instance.
            builder.RegisterType<LocalTimelineSynchronizationDatabase>();
            builder.RegisterType<TimelineSynchronizationService>();
            builder.RegisterType<ServerSynchronizationService>().SingleInstance();
            builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();
            // The license change stream object is registered as an instance, so every consumer
            // receives that same object.
            builder.RegisterInstance(Licensing.License.Changes);

            builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
            builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();

            // A single instance is needed here because its async lock must serialize every
            // timeline check in the container.
            builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
            builder.RegisterType<ServerSynchronizationStartupService>();
            builder.RegisterType<TimelineMasterAndReplicaChangeService>();

            builder.RegisterType<ScreenshotSynchronizationFactory>().SingleInstance();
            builder.RegisterType<ScreenshotSynchronizationService>();

            builder.RegisterType<LocalScreenshotSynchronizationDatabase>().As<ILocalScreenshotSynchronizationDatabase>();
            builder.RegisterType<WebRemoteScreenshotSynchronizationDatabase>().As<IRemoteScreenshotSynchronizationDatabase>();
        }
    }
}
