/*
 * Reads tag shortcuts from the source database and copies each into a target TagShortcut, with the
 * source tag groups becoming its tags.
 */
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;

namespace Encryption
{
    internal class TagShortcutMapper
    {
        public static TagShortcut[] MapTagShortcuts(CyveTor.Client.Win.Migrator.Commands.Migrate.Source.SourceDatabaseReader reader, CancellationToken token)
        {
            // ToArray reads the whole sequence before returning.
            return reader.GetTagShortcuts(token)
                .Select(x => new TagShortcut()
                {
                    Tags = x.TagGroups,
                    Key = x.Key,
                    Notes = x.Notes
                }).ToArray();
        }
    }
}
