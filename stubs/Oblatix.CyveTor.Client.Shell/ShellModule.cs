// Stand-in for the desktop UI shell's container registrations (WPF client, not rebuilt): the
// services it hands to the plug-ins it loads.
using System.Collections.Generic;
using Autofac;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;

namespace Oblatix.CyveTor.Client
{
	public class ShellModule : Module
	{
		private readonly IDictionary<string, string> _texts;

		public ShellModule(IDictionary<string, string> texts)
		{
			_texts = texts;
		}

		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<PluginRegistry>().AsSelf().AsImplementedInterfaces().SingleInstance();
			builder.RegisterInstance(new Translator(_texts)).As<ITranslator>();
			builder.RegisterType<PasswordEncryptor>().As<IPasswordEncryptor>().SingleInstance();
			builder.Register(c => new AutofacServiceLocator(c.Resolve<ILifetimeScope>())).As<IServiceLocator>();
			builder.RegisterType<ObjectBuilder>().As<IObjectBuilder>();
		}
	}
}
