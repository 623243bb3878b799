using System;
using Autofac;
using Shared.Storage.DocumentCaching;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Timeline services over the timeline and change log index databases that the SQLite
    /// service providers register.
    /// </summary>
    public class TimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new TimestampedDocumentWithAgeCache<Timeline>(t => t.TimelineKey, t => t.Timestamp)).SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCache>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCacheRefreshService>();

            builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();
            builder.Register(c => c.Resolve<TimelineService>().TimelineSaved).As<IObservable<TimelineSavedEvent>>();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<TimelineCache>().AsSelf().As<ITimelineCache>().SingleInstance();
            builder.Register(c => c.Resolve<TimelineCache>().TimelineCacheUpdated).As<IObservable<TimelineCacheUpdated>>();

            builder.RegisterType<TimelineIndexService>().As<ITimelineIndexService>().SingleInstance();
            builder.RegisterType<ChangeLogEntityKeyIndex>().As<IChangeLogIndexUpdater>().As<IChangeLogEntityKeyIndexReader>().SingleInstance();
            builder.RegisterType<ChangeLogEntityChangeByEntityIdIndex>().As<IChangeLogIndexUpdater>().As<IChangeLogEntityChangeByEntityIdIndexReader>().SingleInstance();
            builder.RegisterType<ChangeLogEntityChangeByEntityTypeAndIdIndex>().As<IChangeLogIndexUpdater>().As<IChangeLogEntityChangeByEntityTypeAndIdIndexReader>().SingleInstance();
            builder.RegisterType<ChangeLogEntityReferenceCountIndex>().As<IChangeLogIndexUpdater>().As<IChangeLogEntityReferenceCountIndexReader>().SingleInstance();
            builder.RegisterType<ChangeLogIndexUpdateScheduler>().SingleInstance();
            builder.RegisterType<TimelineIndexStartupService>();

            builder.RegisterType<TimelineEntityService>().SingleInstance();
            builder.RegisterType<ActivityServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<GroupListServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<FolderServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<GroupServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<FolderService>().SingleInstance();
            builder.RegisterType<GroupService>().SingleInstance();
            builder.RegisterType<GroupListReader>().SingleInstance();
        }
    }
}
