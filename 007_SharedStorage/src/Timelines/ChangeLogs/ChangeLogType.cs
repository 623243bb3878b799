/*
 * Four kinds of change log: public, private, merge and undo.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
	public enum ChangeLogType
	{
		Public,
		Private,
		Merge,
		Undo
	}
}
