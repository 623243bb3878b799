using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A plain connection outside any transaction; disposing it hands the connection back.
    /// </summary>
    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }
}
