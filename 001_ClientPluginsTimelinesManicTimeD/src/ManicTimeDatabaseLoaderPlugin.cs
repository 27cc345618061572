using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ObjectBuilding;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using ClientPlugins.Timelines.ManicTimeDatabase.Wizard;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	[Plugin]
	public class ManicTimeDatabaseLoaderPlugin
	{
		public const string TranslationKeyManicTimeDatabase = "ManicTimeDatabase";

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

			var dayViewLoader = objectBuilder.Build<ManicTimeDatabaseDayViewLoader>();
			sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
			sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<ManicTimeDatabaseActivityFetcher>());
			sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, dayViewLoader);

			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddManicTimeDatabaseSourceTimelineViewModel>);

			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyManicTimeDatabase), 1)
				.WithHelpTopic(WebTopics.HelpAddManicTimeDatabaseTimeline)
				.WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ManicTimeDatabase;component/Images/ManicTimeDatabase.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTimeDatabaseDescription")));
		}
	}
}
