using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Plugins;

namespace Backend.Tests.Plugins
{
    /// <summary>
    /// The shell stand-in's container with both calendar plug-ins loaded by the plug-in loader.
    /// </summary>
    internal class CalendarPluginsHost
    {
        public CalendarPluginsHost()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new ShellModule(new Dictionary<string, string>()));
            Container = builder.Build();
            new PluginLoader(Container).LoadPlugins(new[] { typeof(ExchangeCalendarLoaderPlugin).Assembly, typeof(GoogleCalendarLoaderPlugin).Assembly });
            Registry = Container.Resolve<PluginRegistry>();
        }

        public IContainer Container { get; }

        public PluginRegistry Registry { get; }

        public static KeyValuePair<DayViewLoadResult, Exception> LoadDay(IDayViewLoader loader, Timeline timeline, DateTime day)
        {
            var loaded = new TaskCompletionSource<KeyValuePair<DayViewLoadResult, Exception>>();
            loader.BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, day, day.AddDays(1),
                (results, exception) => loaded.SetResult(new KeyValuePair<DayViewLoadResult, Exception>(results[timeline], exception)));
            return loaded.Task.Result;
        }
    }
}
