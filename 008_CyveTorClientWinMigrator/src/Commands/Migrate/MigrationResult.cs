/*
 * Static flag that any code can read or set, marking that migration completed.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	public static class MigrationResult
	{
		public static bool Completed { get; set; }
	}
}
