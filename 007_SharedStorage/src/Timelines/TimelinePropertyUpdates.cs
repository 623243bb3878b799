using System.Linq;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Immutable list of property sets and deletes to apply to a timeline in order.
    /// </summary>
    public class TimelinePropertyUpdates
    {
        public static readonly TimelinePropertyUpdates Empty = new TimelinePropertyUpdates(new TimelineProperty[0], new string[0]);

        private TimelinePropertyUpdates(TimelineProperty[] sets, string[] deletes)
        {
            Sets = sets;
            Deletes = deletes;
        }

        public TimelineProperty[] Sets { get; }

        public string[] Deletes { get; }

        public TimelinePropertyUpdates Set(string name, string value, bool isPublic)
        {
            return new TimelinePropertyUpdates(
                Sets.Where(p => p.Name != name).Append(TimelineProperty.Create(name, value, isPublic)).ToArray(),
                Deletes.Where(d => d != name).ToArray());
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            return new TimelinePropertyUpdates(
                Sets.Where(p => p.Name != name).ToArray(),
                Deletes.Where(d => d != name).Append(name).ToArray());
        }

        public Timeline ApplyTo(Timeline timeline)
        {
            timeline = Deletes.Aggregate(timeline, (t, name) => t.DeleteProperty(name));
            return Sets.Aggregate(timeline, (t, property) => t.SetProperty(property));
        }
    }
}
