/*
 * Produces key/value change entries for changing a group list's color.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogGroupListOperations
    {
        IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor);
    }
}
