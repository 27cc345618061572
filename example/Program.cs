// The start: does the ManicTime client's part for the two timeline plug-ins through the stand-in host (usage in README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.ManicTimeDatabase;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;

public static class Program
{
	/// <summary>
	/// Main reads args[0] as the plug-in choice ("google", or any other word for the database
	/// plug-in), args[1] as the day in yyyy-MM-dd form, and the remaining arguments as the feed URL
	/// lines or the database path; it returns 1 when the wizard refuses to move on, otherwise 0.
	/// </summary>
	public static int Main(string[] args)
	{
		var host = new ManicTimeHost();
		var day = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
		var google = args[0] == "google";
		var name = google ? GoogleCalendarLoaderPlugin.SourceTypeName : ManicTimeDatabaseLoaderPlugin.SourceTypeName;
		if (google)
			host.Build<GoogleCalendarLoaderPlugin>();
		else
			host.Build<ManicTimeDatabaseLoaderPlugin>();

		// The host hands back a factory registered under the plug-in's source type name, and
		// calling it creates a fresh wizard.
		var wizard = host.Get<Func<WizardModel<TimelineEditorWizardState>>>(name)();
		// The dynamic view lets plug-in specific properties such as Url, DatabasePath and Error be
		// set without naming the concrete page type.
		dynamic page = wizard;
		wizard.State = new TimelineEditorWizardState();
		wizard.OnViewLoaded(false);
		if (google)
			page.Url = string.Join(Environment.NewLine, args.Skip(2));
		else
			page.DatabasePath = args[2];
		if (!wizard.CanMoveToNextPage())
		{
			Console.Error.WriteLine("Error: " + (page.Error != null ? page.Error.Message : "the feed URL or database file is required"));
			return 1;
		}

		// Single throws unless the accepted page left exactly one timeline in the state.
		var timeline = wizard.State.AddedTimelines.Single();
		Console.WriteLine("Timeline: {0} ({1}) {2}", timeline.DisplayName, timeline.SourceTypeName, timeline.SourceAddress);
		foreach (var calendar in google ? ((GoogleCalendarTimeline)timeline).GoogleCalendars : new List<GoogleCalendar>())
			Console.WriteLine("  Calendar: {0}, colour #{1:X6}, {2}", calendar.Name, calendar.Color, calendar.URL);

		// The null entry is the timestamp given to the first load.
		var timestamps = new Dictionary<Timeline, object> { { timeline, null } };
		var loaded = Load("Day view", done => host.Get<IDayViewLoader>(name).BeginLoad(timestamps, day, day.AddDays(1), done));
		if (!google)
		{
			// A timeline that got no load result passes null again.
			timestamps[timeline] = loaded[timeline]?.Timestamp;
			Load("Update", done => host.Get<IDayViewUpdater>(name).BeginUpdate(timestamps, day, day.AddDays(1), done));
		}

		// Whole days since the start of DateTime: a day.Ticks of 3 * TicksPerDay gives 3.
		var dayNumber = (int)(day.Ticks / TimeSpan.TicksPerDay);
		Print("Search", host.Get<IActivityFetcher>(name).Enumerate(new[] { timeline }, dayNumber, dayNumber, "", false));
		return 0;
	}

	/// <summary>
	/// Wraps the callback style call in a blocking wait: Task.Result returns only after the
	/// callback has set the result, and an error is printed while the result is still returned.
	/// </summary>
	private static Dictionary<Timeline, DayViewLoadResult> Load(string title, Action<Action<Dictionary<Timeline, DayViewLoadResult>, Exception>> begin)
	{
		var done = new TaskCompletionSource<Dictionary<Timeline, DayViewLoadResult>>();
		begin((r, e) =>
		{
			if (e != null)
				Console.Error.WriteLine("Error: " + e.Message);
			done.SetResult(r);
		});
		var results = done.Task.Result;
		// Timelines whose result is null are neither counted nor printed.
		Print(title + " of " + results.Count(r => r.Value != null) + " timeline(s)", results.Values.Where(r => r != null).SelectMany(r => r.Activities));
		return results;
	}

	private static void Print(string title, IEnumerable<Activity> activities)
	{
		Console.WriteLine(title + ":");
		foreach (var a in activities)
			Console.WriteLine("  {0:yyyy-MM-dd HH:mm} - {1:yyyy-MM-dd HH:mm}  {2}: {3}{4}", a.StartTime, a.EndTime, a.Group.DisplayName, a.DisplayName,
				(a as GenericSingleGroupActivity)?.IsActive == false ? " (inactive)" : "");
	}
}
