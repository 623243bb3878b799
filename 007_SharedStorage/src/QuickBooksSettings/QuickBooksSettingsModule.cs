using Autofac;

namespace Shared.Storage.QuickBooksSettings
{
    public class QuickBooksSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<QuickBooksSettingsDatabase>().AsSelf().As<IQuickBooksSettingsDatabase>().SingleInstance();
        }
    }
}
