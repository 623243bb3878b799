/*
 * Immutable tag group holding an id, name, color string and skip-color flag, each set once by the
 * constructor.
 */
namespace Shared.Storage.Tagging
{
	public class TagGroup
	{
		public TagGroup(
				int tagGroupId,
				string name,
				string color,
				bool skipColor)
		{
			TagGroupId = tagGroupId;
			Name = name;
			Color = color;
			SkipColor = skipColor;
		}

		public int TagGroupId { get; }

		public string Name { get; }

		public string Color { get; }

		public bool SkipColor { get; }
	}
}
