// Stand-in for the operating system's window and input tracking (Windows hooks, not available
// here): publishes the tracker events handed to it, e.g. read from a file or standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Tracker.Win.EventTracking
{
    public class HandedEventTracker : IEventTracker
    {
        private readonly Subject<TrackerEvent> _events = new Subject<TrackerEvent>();
        private readonly Queue<TrackerEvent> _waiting = new Queue<TrackerEvent>();
        private bool _started;

        public IObservable<TrackerEvent> Observe()
        {
            return _events;
        }

        /// <summary>
        /// Events handed in before Start are published by Start.
        /// </summary>
        public void Start()
        {
            lock (_waiting)
            {
                _started = true;
                while (_waiting.Count > 0)
                    _events.OnNext(_waiting.Dequeue());
            }
        }

        public void Stop()
        {
            lock (_waiting)
                _started = false;
        }

        public void Hand(TrackerEvent trackerEvent)
        {
            lock (_waiting)
            {
                if (_started)
                    _events.OnNext(trackerEvent);
                else
                    _waiting.Enqueue(trackerEvent);
            }
        }

        /// <summary>
        /// One JSON object a line, e.g.
        /// {"time":"2026-03-10T09:00:00+01:00","application":"Revu.exe","version":20,"title":"Plan A - Bluebeam"}
        /// or {"time":"2026-03-10T10:00:00+01:00","usage":"Away"}; empty lines are skipped.
        /// </summary>
        public void HandLines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                var json = JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.DateTimeOffset });
                var time = json["time"].Value<DateTimeOffset>();
                if (json["usage"] != null)
                    Hand(new ComputerUsageEvent { Time = time, State = (ComputerUsageState)Enum.Parse(typeof(ComputerUsageState), (string)json["usage"], true) });
                else
                    Hand(new ApplicationEvent { Time = time, Application = new ApplicationInfo { ProcessName = (string)json["application"], ProductMajorPart = (int?)json["version"], WindowTitle = (string)json["title"] } });
            }
        }
    }
}
