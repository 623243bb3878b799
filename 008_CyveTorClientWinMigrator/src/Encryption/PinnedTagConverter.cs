/*
 * Converts pinned tags read from the source database into target PinnedTag objects, and returns
 * null instead of an array when the reader returns null.
 */
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Tags.Labels;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;

namespace Encryption
{
	internal class PinnedTagConverter
	{
		public static PinnedTag[] ConvertPinnedTags(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
		{
			var sourcePinnedTags = sourceDatabaseReader.GetPinnedTags(cancellationToken);

			return sourcePinnedTags?.Select(
				sourcePinnedTag =>
				{
					var tagList = sourcePinnedTag.Groups.ToList();
					// Billability becomes an extra tag, so groups [a, b] with IsBillable give [a,
					// b, TagLabels.Billable].
					if (sourcePinnedTag.IsBillable)
					{
						tagList.Add(TagLabels.Billable);
					}

					// Empty notes are turned into null, and the pin index is copied unchanged.
					return new PinnedTag
					{
						Tags = tagList.ToArray(),
						Notes = string.IsNullOrEmpty(sourcePinnedTag.Notes) ? null : sourcePinnedTag.Notes,
						PinIndex = sourcePinnedTag.PinIndex
					};
				}).ToArray();
		}
	}
}
