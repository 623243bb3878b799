/*
 * Adds a color-change shortcut on FolderService that gives several folders the same new color in
 * one update call.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>
    /// Wrapping extension methods around FolderService
    /// </summary>
    public static class FolderServiceExtensions
    {
        public static Task ChangeFolderColorAsync(this FolderService folderService, Timeline timeline, int[] folderIds, string newColor, CancellationToken cancellationToken)
        {
            var updateValues = new EntityValues(ChangeLogSchemaOperations.Folder(timeline.Schema.Type.Name).ChangeColor(newColor));

            // Every id maps to the same values instance; ToDictionary throws ArgumentException if
            // folderIds repeats an id.
            return folderService.UpdateFoldersAsync(timeline, folderIds.ToDictionary(id => id, _ => updateValues), cancellationToken);
        }
    }
}
