using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Folders, groups and group lists of one timeline's report, as the report last saw them.
	/// </summary>
	public interface IEntityReportDatabase
	{
		/// <summary>
		/// Null folder ids return every folder.
		/// </summary>
		Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);
		Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
		Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken);
		Task<ReportGroup[]> GetGroupsByFolderIdsAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);
		Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken);
		Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);
		Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken);
		Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
	}
}
