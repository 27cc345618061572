// Stands in for the ManicTime client, the host program that loads the timeline plug-ins:
// only the types and members that the plug-ins call, each doing its plain work.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Xml;

namespace Oblatix.ManicTime.Client
{
	public class ManicTimeHost : ITranslator, ITimelineTypeRegistry, ISourceTypeRegistry, IObjectBuilder, IServiceLocator, IServiceRegistry, ITimelineFactory, ITimelineEntityFactory
	{
		private readonly Dictionary<Tuple<Type, string>, object> _registered = new Dictionary<Tuple<Type, string>, object>();

		// What is registered as a T under a name (a single instance under ""), or null.
		public T Get<T>(string name) where T : class
		{
			object value;
			_registered.TryGetValue(Tuple.Create(typeof(T), name), out value);
			return (T)value;
		}

		private void Set<T>(string name, T value) { _registered[Tuple.Create(typeof(T), name)] = value; }

		public string GetTranslation(string key) { return Translation.Current[key]; }

		public void RegisterTimeline(TimelineType timelineType) { Set(timelineType.Name, timelineType); }
		public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) { Set(typeName, factory); }
		public void RegisterTimelineEntityFactory(string typeName, Func<object> factory) { Set(typeName, factory); }
		public void RegisterSourceType(SourceType sourceType) { Set(sourceType.Name, sourceType); }
		public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) { Set(sourceTypeName, loader); }
		public void RegisterDayViewUpdater(string sourceTypeName, IDayViewUpdater updater) { Set(sourceTypeName, updater); }
		public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) { Set(sourceTypeName, fetcher); }
		public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) { Set(sourceTypeName, factory); }

		public void RegisterInstance<T>() { Set("", Build<T>()); }
		public T GetInstance<T>() { return Build<T>(); }
		public T Build<T>() { return (T)Build(typeof(T)); }

		private object Build(Type type)
		{
			object instance;
			if (_registered.TryGetValue(Tuple.Create(type, ""), out instance))
				return instance;
			if (type.IsInstanceOfType(this))
				return this;
			var constructor = type.GetConstructors().Single();
			return constructor.Invoke(constructor.GetParameters().Select(p => Build(p.ParameterType)).ToArray());
		}

		public Timeline Create(string typeName, string genericTypeName)
		{
			return Get<Func<Timeline>>(typeName)?.Invoke() ?? new Timeline(null, typeName, genericTypeName, null);
		}

		public T Create<T>(Timeline timeline) where T : class, new()
		{
			return Get<Func<object>>(timeline.TypeName)?.Invoke() as T ?? new T();
		}
	}

	namespace ActivityTimelines
	{
		public interface ISourceTypeRegistry
		{
			void RegisterSourceType(SourceType sourceType);
			void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
			void RegisterDayViewUpdater(string sourceTypeName, IDayViewUpdater updater);
			void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
			void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
		}

		public class SourceType
		{
			public SourceType(string name, Func<string> getDisplayName, int order) { Name = name; }
			public string Name { get; }
			public Func<string> GetDescription { get; private set; }
			public string HelpTopic { get; private set; }
			public string Icon32Path { get; private set; }
			public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
			public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
			public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
		}
	}

	namespace Plugins
	{
		public interface IActivityFetcher
		{
			IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData);
		}

		namespace AtomFeed
		{
			// A Google Calendar GData Atom feed.
			[XmlRoot("feed", Namespace = "http://www.w3.org/2005/Atom")]
			public class FeedDto
			{
				public const string GData = "http://schemas.google.com/g/2005";
				[XmlElement("title")] public string Title;
				[XmlElement("entry")] public EntryDto[] Entries;
			}

			public class EntryDto
			{
				[XmlElement("id")] public string Id;
				[XmlElement("title")] public string Title;
				[XmlElement("content")] public string Description;
				[XmlElement("where", Namespace = FeedDto.GData)] public WhereDto Where = new WhereDto();
				[XmlElement("when", Namespace = FeedDto.GData)] public WhenDto Times;
				[XmlElement("originalEvent", Namespace = FeedDto.GData)] public OriginalEventDto OriginalEvent;
				public bool AllDayEvent() { return !Times.Start.Contains("T"); }
			}

			public class WhereDto { [XmlAttribute("valueString")] public string Location; }

			// The original of a changed recurring event: its href is that event's entry id.
			public class OriginalEventDto { [XmlAttribute("href")] public string Id; }

			public class WhenDto
			{
				[XmlAttribute("startTime")] public string Start;
				[XmlAttribute("endTime")] public string End;
				public DateTimeOffset StartTime { get { return DateTimeOffset.Parse(Start); } }
				public DateTimeOffset EndTime { get { return DateTimeOffset.Parse(End); } }
			}
		}
	}

	namespace Views
	{
		public abstract class WizardModel<T> : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			public string Name { get; set; }
			public string HelpTopic { get; set; }
			public T State { get; set; }
			public abstract bool IsLastPage { get; }
			protected void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
			// The host refreshes its wizard buttons here.
			protected void OnUpdateNavigation() { }
			public virtual void OnViewLoaded(bool isReloaded) { }
			public abstract bool CanMoveToNextPage();
			public abstract WizardModel<T> GetNextPage();
		}

		public class TimelineEditorWizardState
		{
			public Timeline EditedTimeline { get; set; }
			public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
			public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();
			public void AddTimeline(Timeline timeline) { AddedTimelines.Add(timeline); }
			public void UpdateTimeline(Timeline timeline) { UpdatedTimelines.Add(timeline); }
		}

		namespace DayView
		{
			public interface IDayViewLoader
			{
				void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
			}

			// Loads again only the timelines whose source changed since their timestamp.
			public interface IDayViewUpdater
			{
				void BeginUpdate(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onUpdateComplete);
			}

			public class DayViewLoadResult
			{
				public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp) { Activities = activities; Timestamp = timestamp; }
				public Activity[] Activities { get; }
				public object Timestamp { get; }
			}
		}
	}

	namespace Main.Views
	{
		public class ViewControl : System.Windows.Controls.UserControl { }
	}
}

namespace Oblatix.ManicTime.Common
{
	public interface ITranslator { string GetTranslation(string key); }

	public static class WebTopics
	{
		public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
		public const string HelpAddManicTimeDatabaseTimeline = "HelpAddManicTimeDatabaseTimeline";
	}

	public static class Clock
	{
		public static DateTime Now() { return DateTime.Now; }
	}

	// Day numbers count the days from 0001-01-01.
	public static class DateHelpers
	{
		public static DateTime AsStartDateTime(this int day) { return new DateTime(day * TimeSpan.TicksPerDay); }
		public static DateTime AsStartDate(this DateTime time) { return time.Date; }
		public static DateTime FromUnshiftedDateTime(this DateTime time) { return time; }
	}

	namespace Localization
	{
		public class Translation
		{
			private static readonly Dictionary<string, string> English = new Dictionary<string, string>
			{
				{ "GoogleCalendar", "Google Calendar" },
				{ "GoogleCalendarDescription", "Shows the events of Google Calendar feeds." },
				{ "ManicTimeDatabase", "ManicTime database" },
				{ "ManicTimeDatabaseDescription", "Shows the activities of another ManicTime database file." }
			};

			public static Translation Current { get; } = new Translation();
			public string this[string key] { get { return English[key]; } }
		}
	}

	namespace ObjectBuilding
	{
		public interface IObjectBuilder { T Build<T>(); }
	}

	namespace Http
	{
		public class HttpStream : WebClient
		{
			private readonly string _url;
			public HttpStream(string url) { _url = url; Encoding = Encoding.UTF8; }
			public string GetAllText() { return DownloadString(_url); }
		}
	}

	namespace Core.Activities
	{
		public interface ICanSetIsActive { void SetIsActive(bool isActive); }
	}

	namespace Plugins.Timelines.Generic
	{
		public class TextDataSerializer<T> where T : new()
		{
			private readonly MemoryXmlSerializer<T> _serializer = new MemoryXmlSerializer<T>();
			public T Data { get; private set; } = new T();
			public string TextData
			{
				get { return _serializer.Serialize(Data); }
				set { Data = _serializer.Deserialize(value); }
			}
			public void SetValue(Func<bool> isSame, Action set)
			{
				if (!isSame())
					set();
			}
		}

		namespace GenericSingleGroup
		{
			public class GenericSingleGroupActivity : Activity, Core.Activities.ICanSetIsActive
			{
				public bool IsActive { get; private set; } = true;
				public void SetIsActive(bool isActive) { IsActive = isActive; }
			}
		}
	}
}

namespace Oblatix.ManicTime.Plugins
{
	public class PluginAttribute : Attribute { }

	public interface ITimelineFactory { Timeline Create(string typeName, string genericTypeName); }

	public interface ITimelineEntityFactory { T Create<T>(Timeline timeline) where T : class, new(); }

	namespace Timelines
	{
		public interface ITimelineTypeRegistry
		{
			void RegisterTimeline(TimelineType timelineType);
			void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
			void RegisterTimelineEntityFactory(string typeName, Func<object> factory);
		}

		public class TimelineType
		{
			private readonly Func<string> _getDisplayName;
			public TimelineType(string name, Func<string> getDisplayName) { Name = name; _getDisplayName = getDisplayName; }
			public string Name { get; }
			public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances) { return this; }
			public string GetDefaultDisplayName() { return _getDisplayName(); }
		}

		public class Timeline
		{
			public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
			{
				TimelineType = timelineType;
				TypeName = typeName;
			}
			public TimelineType TimelineType { get; }
			public string TypeName { get; }
			public string DisplayName { get; set; }
			public string SourceTypeName { get; set; }
			public string SourceAddress { get; set; }
			public TimeSpan UpdateInterval { get; set; }
			public virtual string TextData { get; set; }
		}
	}

	namespace Activities
	{
		public class Activity
		{
			public string SourceId { get; set; }
			public string DisplayName { get; set; }
			public Groups.Group Group { get; set; }
			public string AdditionalData { get; set; }
			public DateTimeOffset StartTime { get; set; }
			public DateTimeOffset EndTime { get; set; }
		}
	}

	namespace Groups
	{
		public class Group
		{
			public string SourceId { get; set; }
			public string DisplayName { get; set; }
			public int Color { get; set; }
		}
	}

	namespace Folders
	{
		public class Folder { }
	}
}

namespace Oblatix.ManicTime.Shared
{
	namespace Helpers
	{
		public static class ThreadHelper
		{
			public static void QueueUserWorkItem(Action action) { ThreadPool.QueueUserWorkItem(_ => action()); }
		}

		public static class RandomColorGenerator
		{
			private static readonly Random Random = new Random();
			public static int GetRandomColor() { return Random.Next(0x1000000); }
		}
	}

	namespace Ioc
	{
		public interface IServiceLocator { T GetInstance<T>(); }
		public interface IServiceRegistry { void RegisterInstance<T>(); }
	}

	namespace Xml
	{
		public class MemoryXmlSerializer<T>
		{
			private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));
			public T Deserialize(string xml) { return (T)_serializer.Deserialize(new StringReader(xml)); }
			public string Serialize(T data)
			{
				var writer = new StringWriter();
				_serializer.Serialize(writer, data);
				return writer.ToString();
			}
		}
	}
}
