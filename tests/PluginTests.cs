/*
 * xUnit tests that build each plugin through the stub host and then drive what it registered under
 * its source type name: its wizard, its day-view loader and updater, and its activity fetcher.
 * Google Calendar tests write feed files to a temporary folder and read them back through the stub
 * calendar server on a local port. Database tests create a SQLite file from a schema script plus
 * fixed rows. All times are placed around one fixed day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.ManicTimeDatabase;
using ClientPlugins.Timelines.ManicTimeDatabase.Wizard;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins.Timelines;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets a fresh host with the plugin's
/// registrations made anew.
/// </summary>
public abstract class PluginTests<TPlugin, TWizard> where TWizard : WizardModel<TimelineEditorWizardState>
{
	protected static readonly DateTime Day = new DateTime(2026, 12, 11);
	/// <summary>
	/// The number of whole days since 0001-01-01, matching AsStartDateTime, so
	/// DayNumber.AsStartDateTime() gives Day back.
	/// </summary>
	protected static readonly int DayNumber = (int)(Day.Ticks / TimeSpan.TicksPerDay);
	protected readonly ManicTimeHost _host = new ManicTimeHost();
	private readonly string _name;

	protected PluginTests(string name)
	{
		_name = name;
		// The built plugin is discarded; only the registrations its constructor makes matter.
		_host.Build<TPlugin>();
	}

	protected TWizard Wizard(Timeline edited = null)
	{
		var wizard = (TWizard)_host.Get<Func<WizardModel<TimelineEditorWizardState>>>(_name)();
		// State is set before OnViewLoaded because that method reads State.EditedTimeline.
		wizard.State = new TimelineEditorWizardState { EditedTimeline = edited };
		wizard.OnViewLoaded(false);
		return wizard;
	}

	// The day view of one timeline, or its update where a timestamp is given.
	protected Tuple<Dictionary<Timeline, DayViewLoadResult>, Exception> Load(Timeline timeline, object timestamp = null)
	{
		// The callback arrives on a worker thread. The task turns it into a result that the test
		// thread can wait for.
		var done = new TaskCompletionSource<Tuple<Dictionary<Timeline, DayViewLoadResult>, Exception>>();
		var timelines = new Dictionary<Timeline, object> { { timeline, timestamp } };
		Action<Dictionary<Timeline, DayViewLoadResult>, Exception> complete = (results, error) => done.SetResult(Tuple.Create(results, error));
		// A null timestamp chooses a plain load; any other value goes through the updater's
		// filter. Both ask for Day 00:00 to the next midnight.
		if (timestamp == null)
			_host.Get<IDayViewLoader>(_name).BeginLoad(timelines, Day, Day.AddDays(1), complete);
		else
			_host.Get<IDayViewUpdater>(_name).BeginUpdate(timelines, Day, Day.AddDays(1), complete);
		// A callback that never comes fails after 10 seconds instead of hanging the run.
		Assert.True(done.Task.Wait(10000));
		return done.Task.Result;
	}
}

public class GoogleCalendarTests : PluginTests<GoogleCalendarLoaderPlugin, AddGoogleCalendarTimelineViewModel>
{
	private const string Name = GoogleCalendarLoaderPlugin.SourceTypeName;
	/// <summary>
	/// Static, so it is created once and shared by every test of this class. The GUID name keeps
	/// runs apart.
	/// </summary>
	private static readonly string Feeds = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
	/// <summary>
	/// Depends on Feeds being set first, which holds because static initialisers run in their
	/// written order.
	/// </summary>
	private static readonly string Server = StartServer();

	public GoogleCalendarTests() : base(Name) { }

	private static string StartServer()
	{
		// The port is random in the range 20000 to 39999. The server thread is a background
		// thread, so it does not keep the test process alive.
		var port = new Random().Next(20000, 40000);
		new Thread(() => GoogleCalendarServer.Program.Main(new[] { port.ToString(), Feeds })) { IsBackground = true }.Start();
		// Tries to connect up to 100 times, 50 ms apart (about 5 seconds), until the listener
		// accepts. It goes on without failing if it never does.
		for (var i = 0; i < 100 && !new TcpClient().ConnectAsync("127.0.0.1", port).ContinueWith(t => !t.IsFaulted).Result; i++)
			Thread.Sleep(50);
		return "http://127.0.0.1:" + port + "/";
	}

	private static string Feed(string name, params string[] entries)
	{
		// The file is named with "-full", matching the URL path, because the server maps that path
		// onto this folder.
		File.WriteAllText(Path.Combine(Feeds, name + "-full"), "<feed xmlns='http://www.w3.org/2005/Atom' xmlns:gd='http://schemas.google.com/g/2005'><title>"
			+ name + "</title>" + string.Concat(entries) + "</feed>");
		return Server + name + "-full";
	}

	private static string Entry(string id, double startHour, double endHour, string more = "")
	{
		// Hours count from Day 00:00 and may be negative or past 24. For example, -2 gives 22:00
		// the day before. Times are written in round-trip form with the local offset.
		return "<entry><id>" + id + "</id><title>" + id + "</title>" + more + "<gd:when startTime='" + new DateTimeOffset(Day.AddHours(startHour)).ToString("o")
			+ "' endTime='" + new DateTimeOffset(Day.AddHours(endHour)).ToString("o") + "'/></entry>";
	}

	private GoogleCalendarTimeline Timeline(string url)
	{
		// Created through the host's timeline factory, so the timeline type registered for Name
		// comes back.
		var timeline = (GoogleCalendarTimeline)_host.Create(Name, "ManicTime/Generic/Group");
		timeline.GoogleCalendars = new List<GoogleCalendar> { new GoogleCalendar { URL = url, Name = "Mine", Color = 7 } };
		return timeline;
	}

	[Fact]
	public void PluginRegistersItsTimelineAndSourceType()
	{
		Assert.NotNull(_host.Get<TimelineType>(Name));
		Assert.IsType<GoogleCalendarTimeline>(_host.Get<Func<Timeline>>(Name)());
		Assert.IsType<GenericSingleGroupActivity>(_host.Get<Func<object>>(Name)());
		var sourceType = _host.Get<SourceType>(Name);
		Assert.Equal(new[] { "Shows the events of Google Calendar feeds.", "HelpAddGoogleTimeline", "pack://application:,,,/ClientPlugins.Timelines.GoogleCalendar;component/Images/GoogleSource.png" },
			new[] { sourceType.GetDescription(), sourceType.HelpTopic, sourceType.Icon32Path });
	}

	[Fact]
	public void WizardAddsATimelineOfTheFeedsOrKeepsThePage()
	{
		var home = Feed("home");
		var work = Feed("work");
		var wizard = Wizard();
		// Two URLs on separate lines. The assertion below expects the "-basic" one to be stored in
		// its "-full" form, and calendar names taken from the feed titles.
		wizard.Url = home + Environment.NewLine + Server + "work-basic";
		Assert.True(wizard.CanMoveToNextPage());
		var timeline = (GoogleCalendarTimeline)wizard.State.AddedTimelines.Single();
		Assert.Equal(Name, timeline.SourceTypeName);
		Assert.Equal(new[] { "home", home, "work", work }, timeline.GoogleCalendars.SelectMany(c => new[] { c.Name, c.URL }));

		// An empty URL keeps the page with no error, while a feed that is not found keeps it with
		// an error. The status is shown in both cases.
		foreach (var url in new[] { "", Server + "missing-full" })
		{
			wizard = Wizard();
			wizard.Url = url;
			Assert.False(wizard.CanMoveToNextPage());
			Assert.True(wizard.ConnectionStatusVisible);
			Assert.Equal(url != "", wizard.Error != null);
		}
	}

	[Fact]
	public void WizardEditsASavedTimelineKeepingTheColoursOfItsCalendars()
	{
		var timeline = (GoogleCalendarTimeline)_host.Get<Func<Timeline>>(Name)();
		// The saved calendar list is carried over as text, as stored timelines hold it, including
		// colour 7.
		timeline.TextData = Timeline(Feed("kept")).TextData;
		timeline.DisplayName = "Mine";
		timeline.UpdateInterval = TimeSpan.FromSeconds(300);
		var wizard = Wizard(timeline);
		// The wizard is expected to list each URL followed by a newline and to show the interval
		// in seconds.
		Assert.Equal(new[] { Server + "kept-full" + Environment.NewLine, "Mine", "300" }, new[] { wizard.Url, wizard.Title, wizard.UpdateInterval });

		// Appending a new feed must keep the first calendar's colour and add the new one after it.
		wizard.Url += Feed("added");
		Assert.True(wizard.CanMoveToNextPage());
		Assert.Same(timeline, wizard.State.UpdatedTimelines.Single());
		Assert.Equal(new[] { "kept", "added" }, timeline.GoogleCalendars.Select(c => c.Name));
		Assert.Equal(7, timeline.GoogleCalendars[0].Color);
	}

	[Fact]
	public void DayViewShowsTheEventsOfTheDayClippedToIt()
	{
		// early crosses the day's start and late crosses its end. changed replaces original
		// through originalEvent. holiday has date-only times, making it an all-day event. The
		// expected result drops original, clips early to Day and late to the next midnight, and
		// marks only holiday inactive.
		var url = Feed("day", Entry("early", -2, 1), Entry("original", 9, 10), Entry("changed", 10, 11, "<gd:originalEvent href='original'/>"),
			Entry("late", 23, 26), "<entry><id>holiday</id><title>holiday</title><gd:when startTime='2026-12-11' endTime='2026-12-12'/></entry>");
		var timeline = Timeline(url);
		var activities = Load(timeline).Item1[timeline].Activities;
		Assert.Equal(new[] { "early", "changed", "late", "holiday" }, activities.Select(a => a.DisplayName));
		Assert.Equal(new DateTimeOffset[] { Day, Day.AddDays(1), Day, Day.AddDays(1) },
			new[] { activities[0].StartTime, activities[2].EndTime, activities[3].StartTime, activities[3].EndTime });
		Assert.Equal(new[] { true, true, true, false }, activities.Select(a => ((GenericSingleGroupActivity)a).IsActive));
		Assert.All(activities, a => Assert.Equal(new[] { "Mine", "7", url }, new[] { a.Group.DisplayName, a.Group.Color.ToString(), a.Group.SourceId }));

		// The server answers 404 here, so the load is expected to report a WebException and map
		// the timeline to null.
		var failing = Timeline(Server + "missing-full");
		var failed = Load(failing);
		Assert.IsType<WebException>(failed.Item2);
		Assert.Null(failed.Item1[failing]);
	}

	[Fact]
	public void SearchFindsTheEventsOfTheDays()
	{
		// 33 and 57 hours are 09:00 one and two days later. Days DayNumber to DayNumber + 1, both
		// included, take in the first two.
		var timeline = Timeline(Feed("search", Entry("first", 9, 10), Entry("second", 33, 34), Entry("third", 57, 58)));
		Assert.Equal(new[] { "first", "second" }, _host.Get<IActivityFetcher>(Name).Enumerate(new Timeline[] { timeline }, DayNumber, DayNumber + 1, "", false).Select(a => a.DisplayName));
	}
}

public class ManicTimeDatabaseTests : PluginTests<ManicTimeDatabaseLoaderPlugin, AddManicTimeDatabaseSourceTimelineViewModel>
{
	private const string Name = ManicTimeDatabaseLoaderPlugin.SourceTypeName;
	/// <summary>
	/// GetTempFileName leaves an empty file, which SQLite opens as an empty database. The schema
	/// script then adds the tables.
	/// </summary>
	private readonly string _path = Path.GetTempFileName();

	public ManicTimeDatabaseTests() : base(Name)
	{
		// The schema script is read from the working directory. early runs from 23:00 the day
		// before into Day, noon lies within Day, and next lies on the following day.
		Execute(File.ReadAllText("ManicTimeDatabase.sql") + "INSERT INTO Groups VALUES (1, 'Editor', 255); INSERT INTO Activities VALUES"
			+ " (1, 1, 'early', '2026-12-10 23:00:00', '2026-12-11 01:00:00'), (2, 1, 'noon', '2026-12-11 12:00:00', '2026-12-11 13:00:00'), (3, 1, 'next', '2026-12-12 09:00:00', '2026-12-12 10:00:00');");
	}

	private void Execute(string sql)
	{
		using (var connection = new SqliteConnection("Data Source=" + _path))
		{
			connection.Open();
			var command = connection.CreateCommand();
			command.CommandText = sql;
			command.ExecuteNonQuery();
		}
	}

	private AddManicTimeDatabaseSourceTimelineViewModel Wizard(string path)
	{
		var wizard = Wizard();
		wizard.DatabasePath = path;
		return wizard;
	}

	private Timeline Timeline()
	{
		var wizard = Wizard(_path);
		Assert.True(wizard.CanMoveToNextPage());
		return wizard.State.AddedTimelines.Single();
	}

	[Fact]
	public void PluginRegistersItsSourceTypeAndOneLoaderAsDayViewUpdater()
	{
		var sourceType = _host.Get<SourceType>(Name);
		Assert.Equal(new[] { "Shows the activities of another ManicTime database file.", "HelpAddManicTimeDatabaseTimeline", "pack://application:,,,/ClientPlugins.Timelines.ManicTimeDatabase;component/Images/ManicTimeDatabase.png" },
			new[] { sourceType.GetDescription(), sourceType.HelpTopic, sourceType.Icon32Path });
		// One object is registered for both roles, so an update reuses the loader.
		Assert.Same(_host.Get<IDayViewLoader>(Name), _host.Get<IDayViewUpdater>(Name));
	}

	[Fact]
	public void WizardAddsATimelineOfTheDatabaseOrKeepsThePage()
	{
		var timeline = Timeline();
		Assert.Equal(new[] { "ManicTime/Generic/Group", Name, _path }, new[] { timeline.TypeName, timeline.SourceTypeName, timeline.SourceAddress });

		// A missing file cannot be opened read-only, and a fresh empty temp file has no tables, so
		// both give an error. Only the empty path gives none.
		foreach (var path in new[] { "", _path + ".missing", Path.GetTempFileName() })
		{
			var wizard = Wizard(path);
			Assert.False(wizard.CanMoveToNextPage());
			Assert.True(wizard.ConnectionStatusVisible);
			Assert.Equal(path != "", wizard.Error != null);
		}
	}

	[Fact]
	public void DayViewShowsTheActivitiesOfTheDayClippedToIt()
	{
		var timeline = Timeline();
		var loaded = Load(timeline).Item1[timeline];
		// The timestamp is the file's last-write time, which a later update compares against.
		Assert.Equal(File.GetLastWriteTime(_path), loaded.Timestamp);
		Assert.Equal(new[] { "early", "noon" }, loaded.Activities.Select(a => a.DisplayName));
		// early, which starts at 23:00 the day before, is clipped to start at Day 00:00.
		Assert.Equal(new DateTimeOffset[] { Day, Day.AddHours(1) }, new[] { loaded.Activities[0].StartTime, loaded.Activities[0].EndTime });
		Assert.All(loaded.Activities, a => Assert.Equal(new[] { "Editor", "255" }, new[] { a.Group.DisplayName, a.Group.Color.ToString() }));
	}

	[Fact]
	public void UpdateLoadsOnlyTheTimelinesWhoseFileChanged()
	{
		var timeline = Timeline();
		var timestamp = File.GetLastWriteTime(_path);
		// The file has not changed since the timestamp, so the updater filters the timeline out
		// and the callback gets an empty dictionary.
		Assert.Empty(Load(timeline, timestamp).Item1);

		// The insert changes the file's write time, so the same timestamp no longer matches and
		// the timeline is read again.
		Execute("INSERT INTO Activities VALUES (4, 1, 'evening', '2026-12-11 18:00:00', '2026-12-11 19:00:00');");
		Assert.Equal(new[] { "early", "noon", "evening" }, Load(timeline, timestamp).Item1[timeline].Activities.Select(a => a.DisplayName));
	}

	[Fact]
	public void SearchFindsTheActivitiesOfTheDays()
	{
		// Day DayNumber - 1 alone means the day before, 00:00 up to Day 00:00. Only early, which
		// ends at 01:00 on Day, overlaps it.
		Assert.Equal(new[] { "early" }, _host.Get<IActivityFetcher>(Name).Enumerate(new[] { Timeline() }, DayNumber - 1, DayNumber - 1, "", false).Select(a => a.DisplayName));
	}
}
