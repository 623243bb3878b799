using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Marks an IDatabaseServiceProvider as the one that registers the services of the named
    /// database on the named engine.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public DatabaseServiceProviderAttribute(string engine, string databaseName)
        {
            Engine = engine;
            DatabaseName = databaseName;
        }

        public string Engine { get; }

        public string DatabaseName { get; }
    }
}
