/*
 * Extends the group operations with an entry setting whether a tag group skips color.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogTagGroupOperations : IChangeLogGroupOperations
    {
        IEnumerable<KeyValuePair<string, object>> SkipColor(bool skipColor);
    }
}
