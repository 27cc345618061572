/*
 * Loads a day's activities from each timeline's SQLite file on a thread pool worker and hands them
 * to a callback once, keyed by timeline. Each result carries the file's last-write time as its
 * timestamp. An update keeps only the timelines whose stored timestamp no longer matches the file
 * and then loads those through the same path. A failure in any timeline turns the whole answer
 * into nulls plus the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	public class ManicTimeDatabaseDayViewLoader : IDayViewLoader, IDayViewUpdater
	{
		private readonly ManicTimeDatabaseReader _reader;
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		public ManicTimeDatabaseDayViewLoader(ManicTimeDatabaseReader reader, ITimelineEntityFactory timelineEntityFactory)
		{
			_reader = reader;
			_timelineEntityFactory = timelineEntityFactory;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					// Timelines are read one after another inside ToDictionary, so the first
					// exception stops the rest and lands in the catch.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t =>
					{
						// The timestamp is taken before the read, so a write made while reading
						// leaves an older timestamp, and the next update loads that timeline
						// again.
						var timestamp = File.GetLastWriteTime(t.SourceAddress);
						return new DayViewLoadResult(_reader.GetActivities(t.SourceAddress,
							() => _timelineEntityFactory.Create<Group>(t),
							() => _timelineEntityFactory.Create<Activity>(t),
							fromLocalTime,
							toLocalTime), new Folder[0], timestamp);
					}), null);
				}
				catch (Exception e)
				{
					// Results already read for other timelines are discarded: every timeline maps
					// to null and the exception goes with them.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
				}
			});
		}

		public void BeginUpdate(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onUpdateComplete)
		{
			// Equals compares the boxed DateTime values, and a null timestamp never matches, so
			// such a timeline is always loaded. If nothing changed, the callback still runs, with
			// an empty dictionary. This filtering runs on the caller's thread, outside the try in
			// BeginLoad, so an exception here reaches the caller, not the callback.
			BeginLoad(timelinesWithTimestamps.Where(t => !Equals(t.Value, File.GetLastWriteTime(t.Key.SourceAddress))).ToDictionary(t => t.Key, t => t.Value),
				fromLocalTime, toLocalTime, onUpdateComplete);
		}
	}
}
