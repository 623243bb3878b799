/*
 * Wires the Exchange calendar source into the client when the plugin loads. The constructor
 * registers, all under one type name, the timeline type and a factory for
 * ExchangeCalendarTimeline. It also registers an entity factory for SingleGroupActivity, the
 * day-view loader, the add-source wizard view model, the source type and the activity fetcher. All
 * the work happens in the constructor, and the class keeps only the translator.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using Oblatix.CyveTor.Client.ActivityTimelines;
	using Oblatix.CyveTor.Common;
	using Oblatix.CyveTor.Common.ObjectBuilding;
	using Oblatix.CyveTor.Plugins;
	using Oblatix.CyveTor.Plugins.Activities;
	using Oblatix.CyveTor.Plugins.Groups;
	using Oblatix.CyveTor.Plugins.Timelines;
	using Oblatix.CyveTor.Shared.Activities.Helpers;
	using Oblatix.CyveTor.Shared.Ioc;
	using Oblatix.CyveTor.Shared.Plugins;
	using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

	[Plugin]
	public class ExchangeCalendarLoaderPlugin
	{
		private readonly ITranslator _translator;
		/// <summary>
		/// Looked up inside lambdas, so the name is translated each time it is requested rather
		/// than once at registration.
		/// </summary>
		private const string TranslationKeyExchangeCalendar = "CyveTor.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarLoaderPlugin(
			IServiceLocator serviceLocator,
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			IObjectBuilder objectBuilder,
			PluginContext pluginContext)
		{
			_translator = translator;

			var exchangeCalendarDayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();

			//Timeline type
			var timelineType = new TimelineType(pluginContext.Spec, "CyveTor/ExchangeCalendar", () => _translator.GetTranslation(TranslationKeyExchangeCalendar)).WithAllowMultipleInstances(true);

			// The registries are keyed by the same type name string, which ties the timeline type
			// to its factories, loaders and wizard. New timelines get the generic group type name
			// and take their default display name from the timeline type.
			timelineTypeRegistry.RegisterTimeline(timelineType);

			//Timeline factory
			timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
				"CyveTor/ExchangeCalendar", () =>
					new ExchangeCalendarTimeline(timelineType, "CyveTor/ExchangeCalendar", "CyveTor/Generic/Group", t => t.TimelineType.GetDefaultDisplayName()));

			//Entity factory
			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
				"CyveTor/ExchangeCalendar", () => new SingleGroupActivity(null));

			//Day view loader
			sourceTypeRegistry.RegisterDayViewLoader("CyveTor/ExchangeCalendar", exchangeCalendarDayViewLoader);
			
			//Add source loader
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory("CyveTor/ExchangeCalendar", serviceLocator.GetInstance<Wizard.AddExchangeCalendarSourceTimelineViewModel>);

			//Source type
			sourceTypeRegistry.RegisterSourceType(new SourceType("CyveTor/ExchangeCalendar", () => _translator.GetTranslation(TranslationKeyExchangeCalendar), 4)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Images/Office365.png")
				.WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.Description")));

			//Activity fetcher
			sourceTypeRegistry.RegisterActivityFetcher("CyveTor/ExchangeCalendar", objectBuilder.Build<ExchangeCalendarActivityFetcher>());
		}
	}
}
