using System;
using System.Collections.Generic;
using Autofac;
using Shared.Sp;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.Sequences
{
	public static class SQLiteSequenceContainerBuilderExtensions
	{

		/// <summary>
		/// Keeps track of the builders that are already set up, so that calling this for several
		/// databases registers the shared types only once.
		/// </summary>
		private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

		public static void RegisterSQLiteSequence(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
		{
			if (_registeredBuilders.Add(builder))
			{
				builder.RegisterSQLiteStorage();

				builder.RegisterType<SQLiteSequence>().AsSelf().SingleInstance();
			}

			// Runs on every call, so each connection string gets its own sequence schema updater.
			builder.RegisterDatabaseUpdater(getConnectionString, "Sequence", new ISqlDatabaseVersionUpdater[]
			{
				new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0)
			});
		}

	}
}
