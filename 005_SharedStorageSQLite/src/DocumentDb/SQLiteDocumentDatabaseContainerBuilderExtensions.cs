/*
 * Registers the SQLite document database in an Autofac container. It registers the shared SQLite
 * storage, the sequence, and the provider that builds document SQL. It also adds an updater chain
 * that brings the Document schema up to version 1.0.4.0.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.Sequences;

namespace Shared.Storage.SQLite.DocumentDb
{
    public static class SQLiteDocumentDatabaseContainerBuilderExtensions
    {
        /// <summary>
        /// Static set of builders that have already received the provider registration; it holds
        /// every builder passed in for the life of the process.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
        {
            // Storage and sequence registration run on every call; only the provider registration
            // below is deduplicated per builder.
            builder.RegisterSQLiteStorage();

            builder.RegisterSQLiteSequence(getConnectionString);

            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterType<SQLiteDocumentDatabaseProvider>().SingleInstance();
            }

            builder.RegisterDatabaseUpdater(getConnectionString, "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0),
                new SqlDocumentDbVersionUpdater_1_0_1_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 2, 0), null, DocumentDbScripts.V1_0_2_0),
                new SqlDocumentDbVersionUpdater_1_0_3_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 4, 0), null, DocumentDbScripts.V1_0_4_0)
            );
        }
    }
}
