/*
 * Combines entity values: Merge folds base, public and private values into one set, and Undo takes
 * old and new values plus the field names to act on.
 */
using Shared.Storage.Timelines.ChangeLogs;
using System.Collections.Generic;

namespace Shared.Storage.Timelines
{
    public interface IEntityValuesMergeStrategy
    {
        EntityValues Merge(
            EntityValues baseValues,
            EntityValues publicValues,
            EntityValues privateValues);

        EntityValues Undo(
            EntityValues oldValues,
            EntityValues newValues,
            IEnumerable<string> fieldNames);
    }
}
