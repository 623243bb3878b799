/*
 * Declares one method that returns the current process name as a string.
 */
namespace Shared.Storage.DatabaseInitialization
{
	public interface IDatabaseLockCurrentProcessNameProvider
	{
		string GetCurrentProcessName();
	}
}
