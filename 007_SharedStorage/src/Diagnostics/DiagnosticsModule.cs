using Autofac;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The refresh service keeps the one shared cache current once a host starts it.
            builder.RegisterType<TimelineEnvironmentCache>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCacheRefreshService>().SingleInstance();
        }
    }
}
