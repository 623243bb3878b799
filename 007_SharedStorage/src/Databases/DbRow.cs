using System.Collections;
using System.Collections.Generic;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// One row of values, in the order of the table's columns.
    /// </summary>
    public class DbRow : IReadOnlyList<object>
    {
        private readonly object[] _values;

        public DbRow(object[] values)
        {
            _values = values;
        }

        public int Count => _values.Length;

        public object this[int index] => _values[index];

        public static DbRow Create(params object[] values)
        {
            return new DbRow(values);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)_values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
