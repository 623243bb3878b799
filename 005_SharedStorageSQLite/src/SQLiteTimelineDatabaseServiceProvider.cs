/*
 * Registers the services of the SQLite-backed timeline database, tagged by its attribute for
 * SQLite and Timeline. After the shared SQLite registration it registers the timeline provider,
 * whose connection string also feeds the document database. It also registers a change-log cache,
 * a SqlTimelineDatabase exposed as ITimelineDatabase, a TimelineDocumentDatabase, and an updater
 * for the database named Timeline.
 */
using System;
using Autofac;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.Timelines;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Timeline")]
    public class SQLiteTimelineDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();

            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString);

            // The provider is registered both as itself and as ISqlTimelineDatabaseProvider, but
            // as one singleton. The connection string lambdas and the timeline database therefore
            // read the same instance.
            builder.RegisterType<SQLiteTimelineDatabaseProvider>().AsSelf().As<ISqlTimelineDatabaseProvider>().SingleInstance();
            builder.RegisterType<ChangeLogCache>().SingleInstance();
            builder.Register(c => new SqlTimelineDatabase(c.Resolve<IGlobalAppSettingsSnapshot>(), 
                                                          c.Resolve<SQLiteDatabaseProvider>(),
                                                          c.Resolve<ISqlTimelineDatabaseProvider>(),
                                                          CreateSqlDocumentDatabase(c),
                                                          c.Resolve<ChangeLogCache>(),
                                                          c.Resolve<SQLiteSequence>(),
                                                          c.Resolve<TimestampedDocumentWithAgeCache<Shared.Storage.Timelines.Timeline>>())).As<ITimelineDatabase>().SingleInstance();
            builder.Register(c => new TimelineDocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionString)).SingleInstance();

            builder.RegisterDatabaseUpdater(c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString, "Timeline",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), null, null, null));
        }

        /// <summary>
        /// Builds a new SqlDocumentDatabase on every call, so the timeline database and the
        /// timeline document database each hold their own instance over the resolved provider and
        /// sequence.
        /// </summary>
        private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
        {
            return new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>());
        }
    }
}
