/*
 * Registers a ManicTime-database timeline source with the client when the plugin is constructed.
 * It adds a reader service, builds the day-view loader and activity fetcher, and adds a factory
 * for the add-timeline view model. It then describes the source type itself. All registrations are
 * keyed by one shared source type name.
 */
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using ClientPlugins.Timelines.ManicTimeDatabase.Wizard;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	[Plugin]
	public class ManicTimeDatabaseLoaderPlugin
	{
		public const string TranslationKeyManicTimeDatabase = "ManicTimeDatabase";

		/// <summary>
		/// Key that links every registration in the constructor to the same source type.
		/// </summary>
		public const string SourceTypeName = "ManicTime/ManicTimeDatabase";

		private readonly ITranslator _translator;

		public ManicTimeDatabaseLoaderPlugin(
			IServiceLocator serviceLocator,
			ITranslator translator,
			ISourceTypeRegistry sourceTypeRegistry,
			IObjectBuilder objectBuilder,
			IServiceRegistry serviceRegistry)
		{
			_translator = translator;

			serviceRegistry.RegisterInstance<ManicTimeDatabaseReader>();

			// One loader instance is registered as both day-view loader and updater, so both roles
			// share that object's state.
			var dayViewLoader = objectBuilder.Build<ManicTimeDatabaseDayViewLoader>();
			sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
			sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<ManicTimeDatabaseActivityFetcher>());
			sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, dayViewLoader);

			// Passing the method group delays the service lookup until the registry invokes the
			// factory.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddManicTimeDatabaseSourceTimelineViewModel>);

			// The name and description lambdas fetch translations each time they are called, not
			// once at registration.
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyManicTimeDatabase), 1)
				.WithHelpTopic(WebTopics.HelpAddManicTimeDatabaseTimeline)
				.WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ManicTimeDatabase;component/Images/ManicTimeDatabase.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTimeDatabaseDescription")));
		}
	}
}
