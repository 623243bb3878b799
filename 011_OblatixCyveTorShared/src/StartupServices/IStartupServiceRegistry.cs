using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared.StartupServices
{
    public interface IStartupServiceRegistry
    {
        IStartupServiceRegistry Add<T>() where T : IStartupService;

        /// <summary>
        /// In the order added.
        /// </summary>
        IReadOnlyList<Type> ServiceTypes { get; }
    }
}
