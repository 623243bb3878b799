/*
 * Registers the screenshot capture state database in Autofac as one shared instance per container.
 */
using Autofac;

namespace CyveTor.Client.Screenshots.Storage
{
	public class ScreenshotStorageModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder
				.RegisterType<ScreenshotCaptureStateDatabase>()
				.SingleInstance();
		}
	}
}
