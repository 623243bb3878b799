/*
 * Registers the services a SQLite-backed document database needs, tagged by its attribute for
 * SQLite and Document. It first runs the shared SQLite registration, which is skipped if this
 * builder already has it. It then registers the connection string provider and a singleton
 * DocumentDatabase built from the SQLite provider, a SqlDocumentDatabase and that connection
 * string.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Document")]
    public class SQLiteDocumentDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            // The lambda needs a component context, so it runs at resolve time; registering the
            // connection string provider after this line still works.
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString);
            builder.RegisterType<SQLiteDocumentDatabaseConnectionStringProvider>()
                   .SingleInstance();

            builder.Register(c => new DocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(),
                                                       new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()),
                                                       c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString))
                   .SingleInstance();
        }
    }
}
