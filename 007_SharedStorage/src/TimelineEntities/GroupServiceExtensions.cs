/*
 * Adds a color change to GroupService as an extension method. The schema's ChangeColor operation
 * yields one EntityValues, which is applied to every requested group through the public
 * UpdateGroupsAsync overload.
 */
#region Using Directives

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;

#endregion

namespace Shared.Storage.TimelineEntities
{
    public static class GroupServiceExtensions
    {
        #region Methods

        public static Task<TimelineEntityUpdateResult> ChangeGroupColorAsync(this GroupService groupService, Timeline timeline, int[] groupIds, string newColor, CancellationToken cancellationToken)
        {
            var updateValues = new EntityValues(Schema.Operations.ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name).ChangeColor(newColor));

            // Each id maps to the same values instance. Duplicate ids in groupIds make
            // ToDictionary throw before any update starts.
            return groupService.UpdateGroupsAsync(timeline, groupIds.ToDictionary(id => id, _ => updateValues), cancellationToken);
        }

        #endregion
    }
}
