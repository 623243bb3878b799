/*
 * Holds small tagging-storage types: a group color with an optional skip flag, a key of tag
 * combination, notes and offset with value equality and a matching hash, and an activity to save
 * whose tag combination is normalized and checked when it is built.
 */
namespace Shared.Storage.Tagging
{
	using System;
	using Oblatix.CyveTor.Shared.Tags;
	using Shared.Storage.Timelines.ChangeLogs;

	public class GroupColor
	{
		public string Color { get; }
		public bool? SkipColor { get; }

		public GroupColor(string color, bool? skipColor)
		{
			Color = color;
			SkipColor = skipColor;
		}
	}

	public class TagActivityToSaveKey
	{
		public string TagCombination { get; }
		public string Notes { get; }
		public TimeSpan Offset { get; }

		public TagActivityToSaveKey(string tagCombination, string notes, TimeSpan offset)
		{
			TagCombination = tagCombination;
			Notes = notes;
			Offset = offset;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TagActivityToSaveKey);
		}

		protected bool Equals(TagActivityToSaveKey other)
		{
			// Compares all three fields by value; string.Equals is ordinal and null-safe, so two
			// keys with null Notes match.
			return other != null && string.Equals(TagCombination, other.TagCombination) && string.Equals(Notes, other.Notes) && Offset.Equals(other.Offset);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Mixes the field hashes with the multiplier 397 so keys equal under Equals always
				// hash alike; unchecked lets the multiply wrap instead of throwing on overflow.
				var hashCode = (TagCombination != null ? TagCombination.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Notes != null ? Notes.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ Offset.GetHashCode();
				return hashCode;
			}
		}
	}

	public class TagActivityToSave
	{
		public int? ActivityId { get; }
		public string TagCombination { get; }
		public string Notes { get; }
		public ActivityTimeInterval TimeInterval { get; }

		public TagActivityToSave(int? activityId, string tagCombination, string notes, ActivityTimeInterval timeInterval)
		{
			if (tagCombination == null)
			{
				throw new ArgumentNullException(nameof(tagCombination));
			}

			if (timeInterval == null)
			{
				throw new ArgumentNullException(nameof(timeInterval));
			}

			// The combination is split into single tags, casing is unified and a display key is
			// rebuilt; an empty result is rejected below.
			TagCombination = TagUtil.GetDisplayKey(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));
			if (TagCombination == string.Empty)
			{
				throw new ArgumentException($"Invalid tag combination: '{tagCombination}'.", nameof(tagCombination));
			}

			ActivityId = activityId;
			// Empty notes are stored as null, so both mean no notes.
			Notes = notes == string.Empty ? null : notes;
			TimeInterval = timeInterval;
		}
	}
}
