using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.StartupServices
{
    /// <summary>
    /// Builds each registered service only when its turn to start comes, so a service may read what
    /// the ones before it set up; stops the started ones in reverse order.
    /// </summary>
    public class StartupServiceController
    {
        private readonly IStartupServiceRegistry _startupServiceRegistry;
        private readonly IServiceLocator _serviceLocator;
        private readonly List<IStartupService> _startedServices = new List<IStartupService>();

        public StartupServiceController(IStartupServiceRegistry startupServiceRegistry, IServiceLocator serviceLocator)
        {
            _startupServiceRegistry = startupServiceRegistry;
            _serviceLocator = serviceLocator;
        }

        /// <summary>
        /// Raised with the type of each service that has started (DisableForThisProcess aside) and
        /// of each that has stopped without an error.
        /// </summary>
        public event Action<Type> ServiceStarted, ServiceStopped;

        /// <summary>
        /// Returns Error as soon as a service returns it, leaving the later services unbuilt;
        /// Success once every service has started.
        /// </summary>
        public async Task<StartupServiceStartResult> StartAllServicesAsync(CancellationToken cancellationToken)
        {
            foreach (var serviceType in _startupServiceRegistry.ServiceTypes)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var service = (IStartupService)_serviceLocator.Get(serviceType);
                var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);

                if (result == StartupServiceStartResult.Error)
                    return StartupServiceStartResult.Error;

                if (result != StartupServiceStartResult.DisableForThisProcess)
                {
                    lock (_startedServices)
                        _startedServices.Add(service);
                    ServiceStarted?.Invoke(serviceType);
                }
            }

            return StartupServiceStartResult.Success;
        }

        /// <summary>
        /// Every started service is asked to stop even when an earlier one fails; the failures are
        /// thrown together at the end. The timeout cancels the token handed to the services.
        /// </summary>
        public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            IStartupService[] services;
            lock (_startedServices)
            {
                services = _startedServices.ToArray();
                _startedServices.Clear();
            }

            var exceptions = new List<Exception>();
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(timeout);
                for (var i = services.Length - 1; i >= 0; i--)
                {
                    try
                    {
                        await services[i].StopAsync(cts.Token).ConfigureAwait(false);
                        ServiceStopped?.Invoke(services[i].GetType());
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        exceptions.Add(ex);
                    }
                }
            }

            if (exceptions.Count > 0)
                throw new AggregateException(exceptions);
        }
    }
}
