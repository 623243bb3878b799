using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.Database
{
    /// <summary>
    /// Runs SQL on an open connection; parameters are name/value pairs, the name without its
    /// prefix, null values sent as DBNull.
    /// </summary>
    public static partial class DbConnectionExtensions
    {
        public static T ExecuteScalar<T>(this IDbConnection connection, string commandText, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = CreateCommand(connection, commandText, parameters))
                return command.ExecuteScalar().As<T>();
        }

        /// <summary>
        /// Reads the rows lazily, one array of column values per row.
        /// </summary>
        public static IEnumerable<object[]> ExecuteReader(this IDbConnection connection, string commandText, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = CreateCommand(connection, commandText, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    yield return values;
                }
            }
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbConnection connection, string commandText, params KeyValuePair<string, object>[] parameters)
        {
            return connection.ExecuteReader(commandText, parameters);
        }

        public static async Task<int> ExecuteNonQueryAsync(this DbConnection connection, string commandText, KeyValuePair<string, object>[] parameters, CancellationToken cancellationToken)
        {
            using (var command = (DbCommand)CreateCommand(connection, commandText, parameters))
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<object> ExecuteScalarAsync(this DbConnection connection, string commandText, KeyValuePair<string, object>[] parameters, CancellationToken cancellationToken)
        {
            using (var command = (DbCommand)CreateCommand(connection, commandText, parameters))
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a script of several statements as one command.
        /// </summary>
        public static Task ExecuteScriptAsync(this DbConnection connection, string script, CancellationToken cancellationToken)
        {
            return connection.ExecuteNonQueryAsync(script, null, cancellationToken);
        }

        internal static IDbCommand CreateCommand(IDbConnection connection, string commandText, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.Key;
                    dbParameter.Value = parameter.Value ?? System.DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
            }
            return command;
        }
    }
}
