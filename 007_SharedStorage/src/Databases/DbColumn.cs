using System;

namespace Shared.Storage.Databases
{
    public class DbColumn
    {
        public DbColumn(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public Type Type { get; }

        public static DbColumn Create<T>(string name)
        {
            return new DbColumn(name, typeof(T));
        }
    }
}
