using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared.StartupServices
{
    public class StartupServiceRegistry : IStartupServiceRegistry
    {
        private readonly List<Type> _serviceTypes = new List<Type>();

        public IReadOnlyList<Type> ServiceTypes
        {
            get
            {
                lock (_serviceTypes)
                    return _serviceTypes.ToArray();
            }
        }

        public IStartupServiceRegistry Add<T>() where T : IStartupService
        {
            lock (_serviceTypes)
                _serviceTypes.Add(typeof(T));
            return this;
        }
    }
}
