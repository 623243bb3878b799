/*
 * Stores the last timer durations as a list of key and TimeSpan pairs, and keeps the list as it
 * was passed in.
 */
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastTimerDurations
    {
        public LastTimerDurations(List<LastDurationKeyValuePair> durationList)
        {
            DurationList = durationList;
        }

        public List<LastDurationKeyValuePair> DurationList { get; set; }

    }

        /// <summary>
        /// Keys are not checked, so the list may hold duplicate or null keys.
        /// </summary>
        public class LastDurationKeyValuePair
        {
            public LastDurationKeyValuePair(string key, TimeSpan value)
            {
                Key = key;
                Value = value;
            }

            public string Key { get; set; }
            public TimeSpan Value { get; set; }
        }
}
