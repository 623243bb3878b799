/*
 * Produces key/value change entries for renaming a folder from its current key and for changing
 * its color.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogFolderOperations
    {
        IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName);

        IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor);
    }
}
