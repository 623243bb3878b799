/*
 * Runs one version step of a SQL database upgrade: an optional main script, then an optional patch
 * script, then an optional callback, and finally records the new version through the supplied
 * delegate. Every script runs only on a transactional queryable, and each asynchronous script call
 * is blocked on until it finishes.
 */
using System;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using System.Threading;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        readonly string _script;
        readonly string _patchScript;
        readonly Action<IDatabaseQueryable, DatabaseRegistryTable> _afterUpgradeAction;

        public SqlScriptDatabaseVersionUpdater(Version version, string script, string patchScript = null, Action<IDatabaseQueryable, DatabaseRegistryTable> afterUpgradeAction = null)
        {
            Version = version;
            _script = script;
            _patchScript = patchScript;
            _afterUpgradeAction = afterUpgradeAction;
            // ContainsPatch is fixed at construction, and SqlUpgradeHelper uses it to ask for an
            // upgrade even when the stored version is already current.
            ContainsPatch = !string.IsNullOrEmpty(patchScript);
        }

        public Version Version { get; }

        public bool ContainsPatch { get; }

        /// <summary>
        /// The order is main script, patch, callback, then version record, so an exception from any
        /// earlier step means setDatabaseVersion is never reached and the version is not written.
        /// </summary>
        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            if (!string.IsNullOrEmpty(_script))
            {
                // Wait() blocks the calling thread, and a failed script surfaces as an
                // AggregateException.
                queryable.ExecuteScriptAsync(_script, CancellationToken.None).Wait();
            }

            Patch(queryable, databaseName);

            if (_afterUpgradeAction != null)
                _afterUpgradeAction(queryable, registryTable);

            return setDatabaseVersion(queryable, databaseName, Version);
        }

        /// <summary>
        /// The transaction check is repeated here because this public virtual method can be called
        /// on its own, outside Upgrade.
        /// </summary>
        public virtual void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            if (!string.IsNullOrEmpty(_patchScript))
            {
                queryable.ExecuteScriptAsync(_patchScript, CancellationToken.None).Wait();
            }
        }
    }
}
