/*
 * Registers in an Autofac container the SQLite parts behind the change-log index store: the shared
 * SQLite storage, a document database, the index database, and four index kinds. Each index kind
 * pairs a generic SQL index database with the SQLite provider that supplies its statement texts.
 * The connection string flows from SQLiteChangeLogIndexDatabaseProvider, which reads it from app
 * settings, into the document database registration. The attribute tags the class with the names
 * "SQLite" and "ChangeLogIndex".
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.SQLite
{
	[DatabaseServiceProvider("SQLite", "ChangeLogIndex")]
	public class SQLiteChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			builder.RegisterSQLiteStorage();

			// The lambda runs only when the document database is resolved, after the container is
			// built, so it can use SQLiteChangeLogIndexDatabaseProvider even though that type is
			// registered further down.
			builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteChangeLogIndexDatabaseProvider>().ConnectionString);

			// Built by a delegate that wraps a new SqlDocumentDatabase over the SQLite document
			// provider and SQLiteSequence; the one shared instance answers both for the concrete
			// type and for IChangeLogIndexDatabase.
			builder.Register(c => new SqlChangeLogIndexDatabase(
					new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()),
					c.Resolve<SQLiteDatabaseProvider>(),
					c.Resolve<ISqlChangeLogIndexDatabaseProvider>()))
				.AsSelf()
				.As<Shared.Storage.Timelines.ChangeLogs.Indexes.IChangeLogIndexDatabase>()
				.SingleInstance();

			builder.RegisterType<SQLiteChangeLogIndexDatabaseProvider>()
				.AsSelf()
				.As<ISqlChangeLogIndexDatabaseProvider>()
				.SingleInstance();

			builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>()
				.As<Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount.IChangeLogEntityReferenceCountIndexDatabase>()
				.SingleInstance();

			builder.RegisterType<SQLiteChangeLogEntityReferenceCountIndexDatabaseProvider>()
				.As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
				.SingleInstance();

			builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>()
				.As<Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey.IChangeLogEntityKeyIndexDatabase>()
				.SingleInstance();

			builder.RegisterType<SQLiteChangeLogEntityKeyIndexDatabaseProvider>()
				.As<ISqlChangeLogEntityKeyIndexDatabaseProvider>()
				.SingleInstance();

			builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>()
				.As<Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId.IChangeLogEntityChangeByEntityIdIndexDatabase>()
				.SingleInstance();

			builder.RegisterType<SQLiteChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
				.As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>();

			builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
				.As<Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId.IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
				.SingleInstance();

			builder.RegisterType<SQLiteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
				.As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
				.SingleInstance();
		}

	}
}
