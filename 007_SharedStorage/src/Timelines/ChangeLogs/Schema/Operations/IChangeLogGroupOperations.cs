/*
 * Produces key/value change entries for group edits: renaming from an old to a new name, changing
 * color, and setting a folder id, which may be null.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogGroupOperations
    {
        IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName);

        IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor);

        IEnumerable<KeyValuePair<string, object>> ChangeFolder(int? folderId);
    }
}
