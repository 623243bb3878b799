using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using CyveTor.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Tracker.TimelineCommandGenerators
{
    /// <summary>
    /// Turns tracker events into activities of the computer usage, application and document
    /// timelines. Each timeline has one open activity, which ends when the next event changes its
    /// group; commands are keyed by the timeline's schema type name.
    /// </summary>
    public class AggregateTimelineCommandGenerator
    {
        private static readonly string[] CommandTypes = { ChangeLogSchemas.ComputerUsage.Type.Name, ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name };

        private readonly Dictionary<string, AddActivityCommand> _openActivities = new Dictionary<string, AddActivityCommand>();
        private TrackerEvent _lastEvent;

        public void ResetState()
        {
            _openActivities.Clear();
            _lastEvent = null;
        }

        /// <summary>
        /// Events older than the last one processed are skipped, so events handed in again add
        /// nothing.
        /// </summary>
        public Dictionary<string, AddActivityCommand[]> ProcessEvents(TrackerEvent[] events)
        {
            var commands = CommandTypes.ToDictionary(t => t, t => new List<AddActivityCommand>());
            foreach (var @event in events)
            {
                if (_lastEvent != null && @event.Time < _lastEvent.Time)
                    continue;
                _lastEvent = @event;

                var computerUsage = @event as ComputerUsageEvent;
                var application = @event as ApplicationEvent;
                var state = computerUsage?.State ?? ComputerUsageState.Active;
                Switch(commands, ChangeLogSchemas.ComputerUsage.Type.Name, "CyveTor/" + state, state.ToString(), @event);

                // Away from the computer no application or document is used.
                Switch(commands, ChangeLogSchemas.Application.Type.Name, application?.Application.ProcessName, application == null ? null : Path.GetFileNameWithoutExtension(application.Application.ProcessName), @event);
                Switch(commands, ChangeLogSchemas.Document.Type.Name, application?.Document?.DocumentName, application?.Document?.DocumentGroupName, @event);
            }

            return commands.Where(kv => kv.Value.Any()).ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }

        private void Switch(Dictionary<string, List<AddActivityCommand>> commands, string commandType, string groupKey, string groupName, TrackerEvent @event)
        {
            AddActivityCommand open;
            _openActivities.TryGetValue(commandType, out open);
            if (open?.GroupKey == groupKey)
                return;

            if (open != null && @event.Time > open.StartTime)
                commands[commandType].Add(new AddActivityCommand(open.GroupKey, open.GroupName, open.StartTime, @event.Time));

            if (groupKey == null)
                _openActivities.Remove(commandType);
            else
                _openActivities[commandType] = new AddActivityCommand(groupKey, groupName, @event.Time, @event.Time);
        }
    }
}
