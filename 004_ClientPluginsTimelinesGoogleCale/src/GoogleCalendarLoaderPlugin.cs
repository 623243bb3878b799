/*
 * Registers what the client needs to offer Google Calendar timelines, all under one source type
 * name. The constructor creates the calendar service from the plugin context and registers it,
 * then registers the importer. It builds the day view loader and activity fetcher through the
 * object builder. These go to the timeline and source type registries together with a timeline
 * type, timeline and entity factories, a wizard view model factory and a shortcut entry.
 */
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Timelines;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Client.ActivityTimelines;


namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        public const string SourceTypeName = "CyveTor/GoogleCalendar";
        public const string TimelineTypeName = "CyveTor/GoogleCalendar";

        private const string NameKey = "CyveTor.Plugin.GoogleCalendar.Name";

        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            var googleCalendarService = new GoogleCalendarService(pluginContext);

            serviceRegistry.RegisterInstance(googleCalendarService);
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();

            var googleCalendarDayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // The name is passed as a delegate over the translator rather than as an already
            // translated string.
            var timelineType = new TimelineType(pluginContext.Descriptor, SourceTypeName, () => translator.Translate(NameKey));

            timelineTypeRegistry.RegisterTimelineType(timelineType);
            // Each call makes a new timeline that shares the one timelineType created above and
            // takes its display name from that type's default.
            timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName, () => new GoogleCalendarTimeline(timelineType, SourceTypeName, "Clock", t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(SourceTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, googleCalendarDayViewLoader);
            // The view model is fetched from the service locator each time this factory is
            // invoked, not once here.
            sourceTypeRegistry.RegisterTimelineEditorWizardModelFactory(SourceTypeName, serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);
            sourceTypeRegistry.RegisterTimelineShortcutItem(SourceTypeName, new ShortcutRegistration(new SourceType(SourceTypeName, () => translator.Translate(NameKey), 5), WebTopics.HelpAddGoogleTimeline, 50), () => translator.Translate("CyveTor.Plugin.GoogleCalendar.ShortcutMenuName"));
            // Unlike the factories, the fetcher is built once here and that single instance is
            // registered.
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }

    }
}
