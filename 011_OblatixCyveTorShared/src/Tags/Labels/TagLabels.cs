using System;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Tags.Labels
{
    /// <summary>
    /// Tags with a meaning of their own; they ride along in tag combinations.
    /// </summary>
    public static partial class TagLabels
    {
        public const string Billable = "Billable";

        public static readonly string[] All = { Billable };

        public static bool IsLabel(string tag)
        {
            return All.Any(l => string.Equals(l, tag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
