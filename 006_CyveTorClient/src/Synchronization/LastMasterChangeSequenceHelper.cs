/*
 * Keeps the last master change sequence as a timeline property that holds the integer as text. It
 * can be read or written directly on a timeline, or written through a batch of property updates.
 * The direct timeline reader and writer refuse any timeline without a private change log, because
 * such a timeline is not a replica. The update-batch writer and CreateProperty skip that check.
 * Writing null deletes the property, and reading a missing property gives null.
 */
using System;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines;

namespace CyveTor.Client.Synchronization
{
    public static class LastMasterChangeSequenceHelper
    {
        private const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

        public static int? GetLastMasterChangeSequence(this Timeline timeline)
        {
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException("Timeline must be replica.");
            }

            // A stored "42" reads back as 42. int.Parse throws if the stored text is not an
            // integer.
            var value = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName)?.Value;
            return value != null ?
                int.Parse(value) :
                (int?)null;
        }

        public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
        {
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException("Timeline must be replica.");
            }

            // Null removes the property rather than storing an empty value, so a later
            // GetLastMasterChangeSequence returns null.
            return sequence != null ?
                timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.Value.ToString(), false) :
                timeline.DeleteProperty(LastMasterChangeSequencePropertyName);
        }

        public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
        {
            return sequence != null ?
                propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.Value.ToString(), false) :
                propertyUpdates.Delete(LastMasterChangeSequencePropertyName);
        }

        /// <summary>
        /// Builds the property without a timeline, so it needs no replica check.
        /// </summary>
        public static TimelineProperty CreateProperty(int sequence)
        {
            return TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
        }
    }
}
