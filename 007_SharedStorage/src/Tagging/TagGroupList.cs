/*
 * Immutable list of tag groups with its own id and color; the groups array is stored, not copied.
 */
namespace Shared.Storage.Tagging
{
	public class TagGroupList
	{
		public TagGroupList(int groupListId, string color, TagGroup[] groups)
		{
			GroupListId = groupListId;
			Color = color;
			Groups = groups;
		}

		public int GroupListId { get; }

		public string Color { get; }

		public TagGroup[] Groups { get; }
	}
}
