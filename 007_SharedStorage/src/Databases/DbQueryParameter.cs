using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A named SQL parameter; the name is given without the '@' prefix the SQL uses. The type is
    /// taken from the value unless given, so a null value can still carry its column type.
    /// </summary>
    public class DbQueryParameter
    {
        public DbQueryParameter(string name, object value)
            : this(name, value, value?.GetType())
        {
        }

        public DbQueryParameter(string name, object value, Type type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; }

        public object Value { get; }

        public Type Type { get; }

        public static DbQueryParameter Create(string name, object value)
        {
            return new DbQueryParameter(name, value);
        }
    }
}
