// Stand-in for SQL Server Compact's SqlCeCommand: hands the SQL to SQLite, rewriting the few
// forms SQLite lacks (TOP(n), ISNULL).
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
        private readonly SQLiteCommand _command;
        private DbConnection _connection;

        public SqlCeCommand(SQLiteCommand command, DbConnection connection)
        {
            _command = command;
            _connection = connection;
        }

        public override string CommandText
        {
            get => _command.CommandText;
            set => _command.CommandText = value == null ? null : IsNull.Replace(Top.Replace(value, "$1$3 LIMIT $2"), "IFNULL(");
        }

        public override int CommandTimeout { get => _command.CommandTimeout; set => _command.CommandTimeout = value; }
        public override CommandType CommandType { get => _command.CommandType; set => _command.CommandType = value; }
        public override bool DesignTimeVisible { get => _command.DesignTimeVisible; set => _command.DesignTimeVisible = value; }
        public override UpdateRowSource UpdatedRowSource { get => _command.UpdatedRowSource; set => _command.UpdatedRowSource = value; }
        protected override DbConnection DbConnection { get => _connection; set => _connection = value; }
        protected override DbParameterCollection DbParameterCollection => _command.Parameters;
        protected override DbTransaction DbTransaction { get => _command.Transaction; set => _command.Transaction = (SQLiteTransaction)value; }

        public override void Cancel() => _command.Cancel();
        public override int ExecuteNonQuery() => _command.ExecuteNonQuery();
        public override object ExecuteScalar() => _command.ExecuteScalar();
        public override void Prepare() => _command.Prepare();
        protected override DbParameter CreateDbParameter() => _command.CreateParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => _command.ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _command.Dispose();
            base.Dispose(disposing);
        }
    }
}
