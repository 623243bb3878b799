/*
 * Carries one pinned entry: its tags, its notes and its position among the pins.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
    public class PinnedTag
    {
        public String[] Tags { get; set; }
        public String Notes { get; set; }
        public Int32 PinIndex { get; set; }
    }
}
