/*
 * Holds the time entry ids for one project on one day, keyed by an Index string of the form
 * yyyy-MM-dd;projectId. CreateIndex builds that string, and GetDate and GetProjectId split it back
 * apart at the semicolon.
 */
using System;
using System.Globalization;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public class FreshBooksDailyTimeEntryPerProjectDocument
    {
        private string[] pluginOwnedTimeEntryIds;
        private string index;

        public FreshBooksDailyTimeEntryPerProjectDocument()
        {
        }

        public string[] PluginOwnedTimeEntryIds
        {
            get => pluginOwnedTimeEntryIds;
            set => pluginOwnedTimeEntryIds = value;
        }

        public string Index
        {
            get => index;
            set => index = value;
        }

        public DateTime GetDate()
        {
            // Parses the text before the first semicolon with the current culture, although
            // CreateIndex writes the date in invariant yyyy-MM-dd form.
            return DateTime.Parse(Index.Split(';')[0]);
        }

        public int GetProjectId()
        {
            // Reads the second semicolon-separated field. An Index without a semicolon throws
            // IndexOutOfRangeException, and a non-numeric project id throws FormatException.
            return int.Parse(Index.Split(';')[1]);
        }

        public static string CreateIndex(string projectId, DateTime date)
        {
            return $"{date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)};{projectId}";
        }

        public static FreshBooksDailyTimeEntryPerProjectDocument CreateNew(string projectId, DateTime date)
        {
            // Starts with an empty id array rather than null.
            return new FreshBooksDailyTimeEntryPerProjectDocument
            {
                PluginOwnedTimeEntryIds = new string[0],
                Index = CreateIndex(projectId, date)
            };
        }
    }
}
