using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using Xunit;

namespace Backend.Tests.Framework
{
    public class StartupServiceControllerTests
    {
        private static readonly List<string> Log = new List<string>();

        private abstract class RecordingService : IStartupService
        {
            private readonly StartupServiceStartResult _result;

            protected RecordingService(StartupServiceStartResult result)
            {
                _result = result;
                Log.Add("build " + GetType().Name);
            }

            public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
            {
                Log.Add("start " + GetType().Name);
                return Task.FromResult(_result);
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                Log.Add("stop " + GetType().Name);
                return Task.CompletedTask;
            }
        }

        private class First : RecordingService { public First() : base(StartupServiceStartResult.Ok) { } }
        private class Disabled : RecordingService { public Disabled() : base(StartupServiceStartResult.DisableForThisProcess) { } }
        private class Last : RecordingService { public Last() : base(StartupServiceStartResult.Hosted) { } }
        private class Failing : RecordingService { public Failing() : base(StartupServiceStartResult.Error) { } }

        private static (StartupServiceController, IStartupServiceRegistry) Create()
        {
            Log.Clear();
            var builder = new ContainerBuilder();
            builder.RegisterType<StartupServiceRegistry>().As<IStartupServiceRegistry>().SingleInstance();
            builder.RegisterType<AutofacServiceLocator>().As<Oblatix.CyveTor.Shared.Ioc.IServiceLocator>();
            builder.RegisterType<StartupServiceController>().SingleInstance();
            builder.RegisterType<First>();
            builder.RegisterType<Disabled>();
            builder.RegisterType<Last>();
            builder.RegisterType<Failing>();
            var container = builder.Build();
            return (container.Resolve<StartupServiceController>(), container.Resolve<IStartupServiceRegistry>());
        }

        [Fact]
        public async Task Services_are_built_and_started_in_order_and_stopped_in_reverse()
        {
            var (controller, registry) = Create();
            registry.Add<First>().Add<Disabled>().Add<Last>();

            var result = await controller.StartAllServicesAsync(CancellationToken.None);
            await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

            Assert.Equal(StartupServiceStartResult.Success, result);
            Assert.Equal(new[]
            {
                "build First", "start First", "build Disabled", "start Disabled", "build Last", "start Last",
                "stop Last", "stop First"
            }, Log);
        }

        [Fact]
        public async Task An_error_ends_the_start_before_later_services_are_built()
        {
            var (controller, registry) = Create();
            registry.Add<First>().Add<Failing>().Add<Last>();

            var result = await controller.StartAllServicesAsync(CancellationToken.None);
            await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

            Assert.Equal(StartupServiceStartResult.Error, result);
            Assert.Equal(new[] { "build First", "start First", "build Failing", "start Failing", "stop First" }, Log);
        }
    }
}
