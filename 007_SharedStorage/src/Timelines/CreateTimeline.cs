/*
 * Carries the validated arguments for creating a timeline, and instances are built only through
 * four factories that fix the role-specific fields. Server masters take a single-instance key and
 * the changes update protocol. Client masters and activity-protocol masters use one environment as
 * both home and creator, and replicas get a private change log. Only the activity-protocol master
 * carries initial changes, device update state and a source id map; the others pass null for all
 * three.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class CreateTimeline
    {
        /// <summary>
        /// Private so that every instance comes from a factory. The checks run before any property
        /// is set, so a failed check returns no object at all.
        /// </summary>
        private CreateTimeline(
            string timelineKey,
            string singleInstanceKey,
            SystemEnvironment homeEnvironment,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            TimelineUpdateProtocol? updateProtocol,
            bool createPrivateChangeLog, // Replicas.

            IEnumerable<Change> changes, // Master with activities update protocol.
            DeviceUpdateState deviceUpdateState,
            IDictionary<int, string> sourceIdMap,
            TimelineProperty[] properties,
            SystemEnvironment createdFromEnvironment
        ) {
            if( !KeyValidator.IsValid( timelineKey ) )
                throw new ArgumentException( "Invalid timelineKey format." );
            // A null single-instance key is allowed and skips the format check; only ServerMaster
            // can pass a non-null one.
            if( singleInstanceKey != null && !KeyValidator.IsValid( singleInstanceKey ) )
                throw new ArgumentException( "Invalid singleInstanceKey format." );
            if (homeEnvironment == null)
                throw new ArgumentNullException( "homeEnvironment" );
            // The home environment must carry an ID, but the created-from environment is only
            // checked for null.
            if( homeEnvironment.EnvironmentId == null )
                throw new ArgumentException( "Home environment must have ID.", "homeEnvironment" );
            if( createdFromEnvironment == null )
                throw new ArgumentNullException( "createdFromEnvironment" );
            if (schema == null)
                throw new ArgumentNullException("schema");

            TimelineKey = timelineKey;
            SingleInstanceKey = singleInstanceKey;
            HomeEnvironment = homeEnvironment;
            OwnerId = ownerId;
            Name = name;
            Schema = schema;
            UpdateProtocol = updateProtocol;
            CreatePrivateChangeLog = createPrivateChangeLog;

            // Changes, device update state and the source id map are stored as given, without
            // checks. They are null unless the instance was built by
            // MasterWithActivitiesUpdateProtocol.
            Changes = changes;
            DeviceUpdateState = deviceUpdateState;
            SourceIdMap = sourceIdMap;
            Properties = properties;

            CreatedFromEnvironment = createdFromEnvironment;
        }

        public string TimelineKey { get; }
        public string SingleInstanceKey { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public int OwnerId { get; }
        public string Name { get; }
        public ChangeLogSchema Schema { get; }
        /// <summary>
        /// Null for client masters and replicas; the two other factories set it to Changes or
        /// Activities.
        /// </summary>
        public TimelineUpdateProtocol? UpdateProtocol { get; }
        public bool CreatePrivateChangeLog { get; }

        // Master with activities update protocol.
        public IEnumerable<Change> Changes { get; }
        public DeviceUpdateState DeviceUpdateState { get; }
        public IDictionary<int, string> SourceIdMap { get; }

        public TimelineProperty[] Properties { get; }
        public SystemEnvironment CreatedFromEnvironment { get; }

        /// <summary>
        /// Home and created-from environments may differ here. The timeline uses the changes update
        /// protocol and no private change log.
        /// </summary>
        public static CreateTimeline ServerMaster(
            string timelineKey, string singleInstanceKey, SystemEnvironment homeEnvironment,
            int ownerId, string name, ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment createdFromEnvironment 
        ) {
            return new CreateTimeline( timelineKey, singleInstanceKey, homeEnvironment,
                ownerId, name, schema, TimelineUpdateProtocol.Changes, false,
                null, null, null,
                properties, createdFromEnvironment );
        }

        /// <summary>
        /// The single environment becomes both home and created-from, so it must have an ID. No
        /// single-instance key or update protocol is set.
        /// </summary>
        public static CreateTimeline ClientMaster(
            string timelineKey, int ownerId, string name,
            ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment environment
        ) {
            return new CreateTimeline( timelineKey, null, environment,
                ownerId, name, schema, null, false,
                null, null, null,
                properties, environment );
        }

        /// <summary>
        /// Like ClientMaster, but uses the activities update protocol and carries the initial
        /// changes, device update state and source id map.
        /// </summary>
        public static CreateTimeline MasterWithActivitiesUpdateProtocol(
            string timelineKey, int ownerId, string name,
            ChangeLogSchema schema, IEnumerable<Change> changes, DeviceUpdateState deviceUpdateState, IDictionary<int, string> sourceIdMap,
            TimelineProperty[] properties, SystemEnvironment environment
        ) {
            return new CreateTimeline( timelineKey, null, environment,
                ownerId, name, schema, TimelineUpdateProtocol.Activities, false,
                changes, deviceUpdateState, sourceIdMap,
                properties, environment );
        }

        /// <summary>
        /// The only factory that sets CreatePrivateChangeLog. The update protocol stays null, and
        /// the home and created-from environments are passed separately.
        /// </summary>
        public static CreateTimeline Replica(
            string timelineKey, SystemEnvironment homeEnvironment,
            int ownerId, string name, ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment createdFromEnvironment 
        ) {
            return new CreateTimeline( timelineKey, null, homeEnvironment,
                ownerId, name, schema, null, true,
                null, null, null,
                properties, createdFromEnvironment );
        }
    }
}
