/*
 * Defines one versioned migration step. Upgrade receives the latest version row and returns a new
 * one, and can record versions through the SetDatabaseVersion callback. Patch is a separate
 * operation flagged by ContainsPatch.
 */
using CyveTor.Storage;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using System;

namespace Shared.Storage.DatabaseInitialization.Sql
{
	/// <summary>
	/// Details and timestamp are optional and default to null.
	/// </summary>
	public delegate DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string details = null, RandomSequence currentTimestamp = null);

	public interface ISqlDatabaseVersionUpdater
	{
		Version Version { get; }
		bool ContainsPatch { get; }

		DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion);

		void Patch(IDatabaseQueryable queryable, string databaseName);
	}
}
