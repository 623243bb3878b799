using Autofac;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.LocalStoreWriting;
using CyveTor.Client.Tracker.TimelineCommandGenerators;
using CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The local store writer and its generators; the host registers the IEventTracker, which is
    /// handed on through the document-tracking handler.
    /// </summary>
    public class LocalStoreWritingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AggregateTimelineCommandGenerator>().SingleInstance();
            builder.RegisterType<LocalStoreChangeGenerator>().SingleInstance();
            builder.RegisterType<LocalStoreTimelineWriter>().As<ILocalStoreWriter>().SingleInstance();
            builder.RegisterDecorator<DocumentTrackingHandler, IEventTracker>();
        }
    }
}
