using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using CyveTor.Client.Screenshots.Storage;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using CyveTor.Client.TagCombinations.ServerTagCombinations;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.LocalStoreWriting;
using CyveTor.Client.Tracker.Storage.LocalStoreWriting;
using CyveTor.Client.Tracker.Win.EventTracking;
using CyveTor.Client.Win.Migrator.Commands;
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.IoC;
using Oblatix.CyveTor.Common.Servers.ServerTags;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.AppSettings;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Reporting;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Windows;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;

namespace CyveTor.Client.Start
{
    /// <summary>
    /// The client's back end without its UI: "[-DataDir folder] [-DatabasePassword password]";
    /// tracker events are read from standard input, one JSON object a line, until Ctrl+C or the
    /// end of the input.
    /// </summary>
    public static class Program
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(60);

        public static int Main(string[] arguments)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            return RunAsync(arguments, Console.In, cancellationTokenSource.Token).Result;
        }

        private static async Task<int> RunAsync(string[] arguments, TextReader input, CancellationToken cancellationToken)
        {
            var settings = new DynamicSettings();
            for (var i = 0; i + 1 < arguments.Length; i += 2)
            {
                CommandArgumentHelper.TryParse(arguments[i], arguments[i + 1], "-DataDir", v => !string.IsNullOrEmpty(v),
                    v => settings = settings.Update(Tokens.DataDir, v));
                // The core databases share the file that the migrator encrypts; the reports file is plain.
                CommandArgumentHelper.TryParse(arguments[i], arguments[i + 1], "-DatabasePassword", v => !string.IsNullOrEmpty(v),
                    v => settings = new[] { "Document", "Timeline", "ChangeLogIndex" }.Aggregate(settings, (s, name) => s.Update($"{Tokens.Databases}.{name}.{DatabaseTypes.Other}.password", v)));
            }

            var appSettings = new GlobalAppSettings(settings);
            var dataDir = appSettings.GetSnapshot().DataDir();
            try
            {
                Directory.CreateDirectory(dataDir);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"The data folder '{dataDir}' cannot be created: {e.Message}");
                return 1;
            }

            var tracker = new HandedEventTracker();
            IContainer container = null;
            var builder = new ContainerBuilder();
            builder.Register(c => container).As<IContainer>().SingleInstance().ExternallyOwned();
            builder.RegisterInstance(appSettings);
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<TempFileHandler>().SingleInstance();
            builder.RegisterType<WindowsSQLiteDatabaseProvider>().As<ISQLiteDatabaseProvider>().SingleInstance();
            builder.RegisterSQLiteStorage();
            builder.RegisterAssemblyModules(typeof(StorageModule).Assembly);
            builder.RegisterModule<ClientStorageModule>();
            builder.RegisterModule<SynchronizationModule>();
            builder.RegisterModule<ScreenshotStorageModule>();
            builder.RegisterModule<ClientStorageServerCommunicationModule>();
            builder.RegisterModule<CommonModule>();
            builder.RegisterModule(new ShellModule(new Dictionary<string, string>()));
            builder.RegisterModule<LocalStoreWritingModule>();
            builder.RegisterInstance(tracker).As<IEventTracker>();
            builder.Register(c => new AutofacServiceLocator(c.Resolve<IContainer>())).As<IServiceLocator>().SingleInstance();
            builder.RegisterType<StartupServiceRegistry>().As<IStartupServiceRegistry>().SingleInstance();
            builder.RegisterType<StartupServiceController>().SingleInstance();
            container = builder.Build();

            using (container)
            {
                var plugins = new PluginLoader(container).LoadPlugins(new[]
                {
                    typeof(ServerTagsPlugin).Assembly,
                    typeof(ExchangeCalendarLoaderPlugin).Assembly,
                    typeof(GoogleCalendarLoaderPlugin).Assembly,
                    typeof(Plugins.BluebeamRevu.PluginRegistrator).Assembly
                });
                foreach (var plugin in plugins)
                    ConsoleWriter.Info($"Loaded plug-in {plugin.GetType().FullName}");

                // Database setup first: the later services resolve what the databases' service
                // providers register.
                container.Resolve<IStartupServiceRegistry>()
                    .Add<StorageConfigurationService>()
                    .Add<DatabaseInitializationService>()
                    .Add<DatabaseSettingsSourceStartupService>()
                    .Add<TimelineEnvironmentCacheRefreshService>()
                    .AddClientServices()
                    .Add<ReplicationServerStartupService>()
                    .AddReportingServices();
                var controller = container.Resolve<StartupServiceController>();
                controller.ServiceStarted += serviceType => ConsoleWriter.Info($"Started {serviceType.Name}");
                controller.ServiceStopped += serviceType => ConsoleWriter.Info($"Stopped {serviceType.Name}");
                ServerTagCombinationListSynchronizationScheduler tagCombinationScheduler = null;
                ILocalStoreWriter writer = null;
                var exitCode = 0;
                try
                {
                    if (await controller.StartAllServicesAsync(cancellationToken).ConfigureAwait(false) != StartupServiceStartResult.Success)
                    {
                        Console.Error.WriteLine("A startup service failed.");
                        return 1;
                    }

                    container.Resolve<TagSourceService>().Initialize();
                    tagCombinationScheduler = container.Resolve<ServerTagCombinationListSynchronizationScheduler>();
                    tagCombinationScheduler.Start();
                    writer = container.Resolve<ILocalStoreWriter>();
                    writer.ObserveCommits().Subscribe(commit =>
                    {
                        foreach (var activity in commit.CreatedAndModifiedActivities)
                            ConsoleWriter.Info($"Activity {activity.TimelineType} '{activity.DisplayName}' {activity.StartTime:o} - {activity.EndTime:o}");
                    });
                    writer.Start(true);
                    ConsoleWriter.Info("Running until Ctrl+C or the end of the input.");

                    var reading = Task.Run(() => tracker.HandLines(input));
                    while (await Task.WhenAny(reading, Task.Delay(FlushInterval, cancellationToken)).ConfigureAwait(false) != reading
                           && !cancellationToken.IsCancellationRequested)
                    {
                        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }
                    if (reading.IsFaulted)
                    {
                        Console.Error.WriteLine($"Tracker input: {reading.Exception.GetBaseException().Message}");
                        exitCode = 1;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    exitCode = 1;
                }
                finally
                {
                    tagCombinationScheduler?.Stop();
                    // The writer's stop flushes what is left.
                    if (writer != null)
                        await writer.StopAsync(CancellationToken.None).ConfigureAwait(false);
                    await controller.StopAllServicesAsync(TimeSpan.FromSeconds(30), CancellationToken.None).ConfigureAwait(false);
                }
                return exitCode;
            }
        }
    }
}
