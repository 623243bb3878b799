namespace Shared.Storage.Databases
{
    /// <summary>
    /// A table name with its columns in insert order.
    /// </summary>
    public class DbTable
    {
        public DbTable(string name, DbColumn[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; }

        public DbColumn[] Columns { get; }

        public static DbTable Create(string name, params DbColumn[] columns)
        {
            return new DbTable(name, columns);
        }
    }
}
