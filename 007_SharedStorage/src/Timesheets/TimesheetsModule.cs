using Autofac;

namespace Shared.Storage.Timesheets
{
    public class TimesheetsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TimesheetDatabase>().AsSelf().As<ITimesheetDatabase>().SingleInstance();
        }
    }
}
