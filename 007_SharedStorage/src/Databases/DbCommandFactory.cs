using System;
using System.Data;
using System.Data.Common;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Builds commands for the connection and transaction bases: names get the '@' prefix the SQL
    /// uses and nulls are sent as DBNull.
    /// </summary>
    internal static class DbCommandFactory
    {
        public static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, string sql, DbQueryParameter[] parameters, Func<Type, DbType> getDbType)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.Name.StartsWith("@") ? parameter.Name : "@" + parameter.Name;
                    dbParameter.DbType = getDbType(parameter.Type);
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
            }
            return command;
        }

        public static object[] ReadValues(IDataRecord record)
        {
            var values = new object[record.FieldCount];
            record.GetValues(values);
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] == DBNull.Value)
                    values[i] = null;
            }
            return values;
        }
    }
}
