/*
 * Immutable snapshot of one source group, with its two icon byte arrays, text data and optional
 * folder id; KeyHash is derived from Key on each access.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public class SourceGroup
	{
		public SourceGroup(
			int groupId,
			string displayName,
			int color,
			byte[] icon16,
			byte[] icon32,

			int? folderId,

			string textData,
			string key,

			bool deleteWhenNotUsed,
			bool skipColor
		)
		{
			GroupId = groupId;
			DisplayName = displayName;
			Color = color;
			Icon16 = icon16;
			Icon32 = icon32;
			FolderId = folderId;
			TextData = textData;
			Key = key;
			DeleteWhenNotUsed = deleteWhenNotUsed;
			SkipColor = skipColor;
		}

		public int GroupId { get; }

		public string DisplayName { get; }

		public int Color { get; }

		public byte[] Icon16 { get; }

		public byte[] Icon32 { get; }

		/// <summary>
		/// Null when no folder is set, as WithoutFolder produces.
		/// </summary>
		public int? FolderId { get; }

		public string TextData { get; }

		public string Key { get; }

		public string KeyHash => DocumentFolderKeys.GetKeyHashFromKey(Key);

		public bool DeleteWhenNotUsed { get; }

		public bool SkipColor { get; }

		/// <summary>
		/// Returns a copy that differs only in having a null FolderId; the icon arrays are shared
		/// with this instance, not cloned.
		/// </summary>
		public SourceGroup WithoutFolder()
		{
			return new SourceGroup(
				GroupId,
				DisplayName,
				Color,
				Icon16,
				Icon32,

				folderId: null,

				TextData,
				Key,

				DeleteWhenNotUsed,
				SkipColor
			);
		}
	}
}
