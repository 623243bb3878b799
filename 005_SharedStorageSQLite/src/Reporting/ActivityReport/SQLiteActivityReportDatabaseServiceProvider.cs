/*
 * Registers what the SQLite activity report database needs in Autofac. This covers shared SQLite
 * storage and the document database, which uses the activity report provider's connection string.
 * It also covers a SqlActivityReportDatabase composed from per-area SQL providers, and the schema
 * updater chain. The attribute ties the class to the pair "SQLite" and "ActivityReport". Report
 * tables use the Ar_ prefix, substituted for each {tablePrefix} placeholder in the scripts.
 */
using System;
using Autofac;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Reporting.ActivityReport.Updaters;
using Shared.Storage.SQLite.Reporting.CategoryReporting;
using Shared.Storage.SQLite.Reporting.EnvironmentReporting;
using Shared.Storage.SQLite.Reporting.TeamReporting;
using Shared.Storage.SQLite.Reporting.UserReporting;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    [DatabaseServiceProvider("SQLite", "ActivityReport")]
    public class SQLiteActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// Lazy, so a single SqlEntityReportCache is created when the database factory first runs
        /// and is reused after that; the cache belongs to this provider instance.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache = new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            // The document tables therefore live in the same database file as the activity report
            // tables.
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString);

            // Two SqlDocumentDatabase instances are built over the same provider and sequence: one
            // wrapped by SqlReportingDatabase and one passed directly.
            builder.Register(c => new SqlActivityReportDatabase(
                    (Shared.Storage.Databases.Sql.ISqlDatabaseProvider) c.Resolve<SQLiteDatabaseProvider>(),
                    c.Resolve<ISqlActivityReportDatabaseProvider>(),
                    new SQLiteEntityReportDatabaseProvider(SQLiteActivityReportDatabaseProvider.TablePrefix),
                    new SqlEnvironmentReportDatabaseProvider(SQLiteActivityReportDatabaseProvider.TablePrefix),
                    new SqlUserReportDatabaseProvider(SQLiteActivityReportDatabaseProvider.TablePrefix),
                    new SqlTeamReportDatabaseProvider(SQLiteActivityReportDatabaseProvider.TablePrefix),
                    new SqlCategoryReportDatabaseProvider(SQLiteActivityReportDatabaseProvider.TablePrefix),
                    c.Resolve<SQLiteSequence>(),
                    new SqlReportingDatabase(new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()), c.Resolve<IObserver<Shared.Storage.Reporting.ReportSaved>>(), c.Resolve<Shared.Storage.DocumentCaching.TimestampedDocumentWithAgeCache<Shared.Storage.Reporting.Sql.SqlReport>>()),
                    new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()),
                    _entityReportCache.Value,
                    c.Resolve<SqlActivityReportCache>(),
                    c.Resolve<CommonReportingQueries>())
                )
                .As<IActivityReportDatabase>().SingleInstance();
            // Registered both as itself and as the interface, with a single instance, so the
            // connection-string lambdas and the database factory all see the same provider.
            builder.RegisterType<SQLiteActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();

            builder.RegisterDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString, "ActivityReport",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", "Ar_")),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 1, 0), null, ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", "Ar_")),
                new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0),
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Gr_") +
                    ActivityReportDbScripts.V1_0_0_0_GroupReportDrop.Replace("{tablePrefix}", "Gr_") +
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V1_0_1_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    EntityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_")
                    + EnvironmentReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_")
                    + UserReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_")
                    + TeamReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_")
                    + CategoryReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_"), null,
                    (Shared.Storage.Databases.IDatabaseQueryable queryable, DatabaseRegistryTable registryTable) =>
                        registryTable.GetByKeyStart(queryable, "Database/GroupReport").Each(e => registryTable.DeleteAsync(queryable, e.Key, e.Timestamp).Wait())),
                new SQLiteActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
                new SQLiteActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
                new SQLiteActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_3_1_0("Key"),
                new SQLiteActivityReportDbVersionUpdater_2_4_0_0(ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_"))
            );
        }
    }
}
