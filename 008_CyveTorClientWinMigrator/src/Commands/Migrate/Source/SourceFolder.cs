/*
 * Immutable snapshot of one source folder row; KeyHash is recomputed from Key through
 * DocumentFolderKeys on every read rather than stored.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public class SourceFolder
	{
		public SourceFolder(
			int folderId,
			string displayName,
			int color,
			string key
		)
		{
			FolderId = folderId;
			DisplayName = displayName;
			Color = color;
			Key = key;
		}

		public int FolderId { get; }

		public string DisplayName { get; }

		public int Color { get; }

		public string Key { get; }

		public string KeyHash => DocumentFolderKeys.GetKeyHashFromKey(Key);
	}
}
