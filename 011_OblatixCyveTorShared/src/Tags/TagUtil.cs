using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Tags.Labels;

namespace Oblatix.CyveTor.Shared.Tags
{
    /// <summary>
    /// A tag combination is its tags joined by a comma and a space, e.g. "Project, Meeting".
    /// </summary>
    public static partial class TagUtil
    {
        public const string Separator = ", ";

        /// <summary>
        /// The trimmed, non-empty tags in order; a tag repeated in another casing is kept once, in
        /// the casing it first appears in.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            if (string.IsNullOrEmpty(tagCombination))
                return new string[0];

            return tagCombination.Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string GetDisplayKey(IEnumerable<string> tags)
        {
            return string.Join(Separator, tags);
        }

        /// <summary>
        /// The tags that are not labels.
        /// </summary>
        public static string[] GetDisplayKeyWithoutLabels(IEnumerable<string> tags)
        {
            return tags.Where(t => !TagLabels.IsLabel(t)).ToArray();
        }
    }
}
