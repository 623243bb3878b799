using System.Collections.Generic;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// SQL text with its parameters; With adds to this query and returns it, so calls can be
    /// chained or made one by one.
    /// </summary>
    public class DbQuery
    {
        private readonly List<DbQueryParameter> _parameters = new List<DbQueryParameter>();

        public DbQuery(string sql, params DbQueryParameter[] parameters)
        {
            Sql = sql;
            if (parameters != null)
                _parameters.AddRange(parameters);
        }

        public string Sql { get; }

        public DbQueryParameter[] Parameters => _parameters.ToArray();

        public static DbQuery Create(string sql, params DbQueryParameter[] parameters)
        {
            return new DbQuery(sql, parameters);
        }

        public DbQuery With(string name, object value)
        {
            return With(new DbQueryParameter(name, value));
        }

        public DbQuery With(DbQueryParameter parameter)
        {
            _parameters.Add(parameter);
            return this;
        }
    }
}
