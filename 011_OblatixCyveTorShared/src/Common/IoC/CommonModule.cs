using Autofac;
using Oblatix.CyveTor.Common.Messaging;
using Oblatix.CyveTor.Common.TagSources;

namespace Oblatix.CyveTor.Common.IoC
{
	public class CommonModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<EventHub>().As<IEventHub>().As<Oblatix.CyveTor.Shared.IEventPublisher>().SingleInstance();
			builder.RegisterType<MessageClient>().SingleInstance();
			builder.RegisterType<TagSourceCache>().As<ITagSourceCache>().SingleInstance();
			builder.RegisterType<TagSourceService>().SingleInstance();
		}
	}
}
