/*
 * Registers the calendar timeline with the host when the plugin is constructed. This covers its
 * timeline type, the factories for timelines and their entities, the day view loader, the
 * add-timeline wizard, the source type entry and the activity fetcher. The source and timeline
 * type names are the same string, so registrations keyed by either one refer to the same kind of
 * timeline.
 */
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Common.Plugins;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string TranslationKeyGoogleCalendar = "GoogleCalendar";

        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder)
        {
            var dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // Multiple instances are allowed, so several calendar timelines can exist side by
            // side.
            var timelineType = new TimelineType(TimelineTypeName, () => translator.GetTranslation(TranslationKeyGoogleCalendar))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline uses the generic group type name and takes its default display
            // name from its timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(
                timelineType, TimelineTypeName, "ManicTime/Generic/Group",
                t => t.TimelineType.GetDefaultDisplayName()));
            // This is the entity factory for this timeline type, and it returns
            // GenericSingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName,
                () => new GenericSingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);

            // Passing the method group defers resolving the wizard view model until the factory is
            // invoked.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<Wizard.AddGoogleCalendarTimelineViewModel>);
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(TranslationKeyGoogleCalendar), 5)
                    .WithGetDescription(() => translator.GetTranslation("GoogleCalendarDescription"))
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                    .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.GoogleCalendar;component/Images/GoogleSource.png"));

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }
    }
}
