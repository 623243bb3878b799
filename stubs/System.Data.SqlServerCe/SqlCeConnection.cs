// Stand-in for SQL Server Compact's SqlCeConnection (Windows only, not served): the old database
// is a SQLite file holding the same tables, opened through System.Data.SQLite.
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SQLiteConnection _connection;
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
            _connection = new SQLiteConnection();
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set => _connectionString = value;
        }

        public override string Database => _connection.Database;
        public override string DataSource => _connection.DataSource;
        public override string ServerVersion => _connection.ServerVersion;
        public override ConnectionState State => _connection.State;

        public override void Open()
        {
            // SQLite stores no engine password, so only the file is handed on; a missing file
            // fails as the old engine did instead of creating an empty database.
            var source = new DbConnectionStringBuilder { ConnectionString = _connectionString }["Data Source"].ToString();
            _connection.ConnectionString = new SQLiteConnectionStringBuilder { DataSource = source, FailIfMissing = true }.ConnectionString;
            _connection.Open();
            // The old engine's catalog [sys].[identity_sequences] is the file's own identity_sequences table.
            using (var command = new SQLiteCommand("ATTACH DATABASE @path AS sys", _connection))
            {
                command.Parameters.AddWithValue("@path", source);
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => _connection.Close();

        public override void ChangeDatabase(string databaseName) => _connection.ChangeDatabase(databaseName);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _connection.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new SqlCeCommand(_connection.CreateCommand(), this);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _connection.Dispose();
            base.Dispose(disposing);
        }
    }
}
