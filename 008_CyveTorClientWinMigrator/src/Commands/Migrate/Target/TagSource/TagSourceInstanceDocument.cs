/*
 * Holds one tag source instance as stored by TagSourceInstanceDatabase. The id, update time and
 * timestamp are read-only and set only by the full constructor. The provider, name, starting tags,
 * approval flag and dynamic settings can be changed after construction.
 */
using System.Dynamic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    using System;

    public class TagSourceInstanceDocument
    {
        private readonly int tagSourceInstanceId;
        private string serviceProviderId;
        private string name;
        private string[] startingTags;
        private bool isApprovedTagSource;
        /// <summary>
        /// ExpandoObject keeps whatever members the settings carry, without a fixed settings type.
        /// </summary>
        private ExpandoObject settings;
        private readonly DateTime updatedUtcTime;
        private readonly string timestamp;

        /// <summary>
        /// Leaves the read-only fields at their defaults: id 0, DateTime.MinValue and a null
        /// timestamp. The metadata callback in TagSourceInstanceDatabase supplies real values by
        /// building a new instance.
        /// </summary>
        public TagSourceInstanceDocument()
        {
        }

        public TagSourceInstanceDocument(
            int tagSourceInstanceId,
            string serviceProviderId,
            string name,
            string[] startingTags,
            bool isApprovedTagSource,
            ExpandoObject settings,
            DateTime updatedUtcTime,
            string timestamp)
        {
            this.tagSourceInstanceId = tagSourceInstanceId;
            this.serviceProviderId = serviceProviderId;
            this.name = name;
            this.startingTags = startingTags;
            this.isApprovedTagSource = isApprovedTagSource;
            this.settings = settings;
            this.updatedUtcTime = updatedUtcTime;
            this.timestamp = timestamp;
        }

        /// <summary>
        /// The database configuration maps this value to the document id.
        /// </summary>
        public int TagSourceInstanceId => tagSourceInstanceId;

        public string ServiceProviderId
        {
            get => serviceProviderId;
            set => serviceProviderId = value;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string[] StartingTags
        {
            get => startingTags;
            set => startingTags = value;
        }

        public bool IsApprovedTagSource
        {
            get => isApprovedTagSource;
            set => isApprovedTagSource = value;
        }

        public ExpandoObject Settings
        {
            get => settings;
            set => settings = value;
        }

        public DateTime UpdatedUtcTime => updatedUtcTime;

        /// <summary>
        /// TagSourceInstanceDatabase excludes this from serialization and recomputes it from stored
        /// metadata.
        /// </summary>
        public string Timestamp => timestamp;
    }
}
