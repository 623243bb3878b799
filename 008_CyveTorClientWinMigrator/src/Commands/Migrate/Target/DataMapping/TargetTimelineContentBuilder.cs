using System.Text;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.DataMapping
{
    /// <summary>
    /// Content of one change-log content row as the timeline storage reads it: the changes as
    /// UTF-8 JSON.
    /// </summary>
    public class TargetTimelineContentBuilder
    {
        public byte[] Build(Change[] changes)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes));
        }
    }
}
