/*
 * Immutable, validated name-value property of a timeline with an update time and a public flag;
 * changes go through SetValue, which returns a new instance.
 */
using System;
using System.Text.RegularExpressions;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Timelines
{
    public class TimelineProperty
    {
        public TimelineProperty(string name, string value, DateTime updatedUtcTime, bool isPublic)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // A name of exactly 50 characters is still accepted; 51 throws.
            if (name.Length > 50)
            {
                throw new ArgumentException(string.Format("Invalid name length: {0}", name.Length));
            }

            // The + rejects an empty name, and \z, unlike $, also rejects a trailing newline, so
            // "abc\n" fails.
            if (!Regex.IsMatch(name, @"^[a-zA-Z0-9]+\z"))
            {
                throw new ArgumentException(string.Format("Invalid characters in name: {0}", name));
            }

            Name = name;
            Value = value;
            UpdatedUtcTime = updatedUtcTime;
            IsPublic = isPublic;
        }

        public string Name { get; }
        public string Value { get; }
        public DateTime UpdatedUtcTime { get; }
        public bool IsPublic { get; }

        public static TimelineProperty Create(string name, string value, bool isPublic)
        {
            return new TimelineProperty(name, value, Clock.DateTimeUtcNow(), isPublic);
        }

        /// <summary>
        /// The original is left unchanged; the copy keeps Name and IsPublic and gets a fresh time
        /// from Clock, even when the value is the same.
        /// </summary>
        public TimelineProperty SetValue(string value)
        {
            return new TimelineProperty(Name, value, Clock.DateTimeUtcNow(), IsPublic);
        }
    }
}
