/*
 * Decides whether a database needs an upgrade and which version updaters to run. The last element
 * of updaters is treated as the target version, so the array is expected in ascending version
 * order. An empty array makes Last() throw when a latest version row exists.
 */
using Shared.Storage.DatabaseVersioning;
using System;
using System.Linq;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlUpgradeHelper
    {
        public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            if (latestVersionRow == null)
            {
                return DatabaseVersionCheckResult.UpgradeNeeded;
            }

            // Only a higher major version counts as incompatible: stored 3.1 against newest 2.5 is
            // incompatible, while stored 2.9 against 2.5 passes this check.
            if (latestVersionRow.Version.Major > updaters.Last().Version.Major)
            {
                return DatabaseVersionCheckResult.IncompatibleVersion;
            }

            var lastUseVersion = lastUseRow == null ? null : Version.Parse(lastUseRow.Details.DatabaseVersion);

            // A patched updater newer than the last-use version forces an upgrade even when the
            // stored version equals the newest.
            return latestVersionRow.Version < updaters.Last().Version
                   || updaters.Any(u => lastUseVersion != null && u.Version > lastUseVersion && u.ContainsPatch)
                       ? DatabaseVersionCheckResult.UpgradeNeeded
                       : DatabaseVersionCheckResult.UpgradeNotNeeded;
        }

        public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            // The last-use version takes precedence over the latest version row. With neither
            // present, every updater is returned. For example, last use 1.2 with updaters 1.0, 1.2
            // and 1.3 returns only 1.3.
            var checkVersion = lastUseRow == null ? latestVersionRow == null ? null : latestVersionRow.Version : Version.Parse(lastUseRow.Details.DatabaseVersion);
            return updaters
                .Where(t => checkVersion == null || t.Version > checkVersion)
                .ToArray();
        }
    }
}
