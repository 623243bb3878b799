/*
 * Lists the three outcomes of a version check, returned by CheckDatabaseVersion.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
	public enum DatabaseVersionCheckResult
	{
		UpgradeNotNeeded = 0,
		UpgradeNeeded = 1,
		IncompatibleVersion = 2
	}
}
