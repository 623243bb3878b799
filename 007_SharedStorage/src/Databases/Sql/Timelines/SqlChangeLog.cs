/*
 * Pairs a change log with an integer content size; both are fixed at construction.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines;
public class SqlChangeLog(ChangeLog changeLog, int contentSize)
{
	public ChangeLog ChangeLog { get; } = changeLog;
	public int ContentSize { get; } = contentSize;
}
