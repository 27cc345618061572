/*
 * Serves searches over timelines fed from other ManicTime database files by asking the shared
 * reader, timeline by timeline, for the activities that overlap the requested days, and chaining
 * the results in timeline order.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	public class ManicTimeDatabaseActivityFetcher : IActivityFetcher
	{
		private readonly ManicTimeDatabaseReader _reader;
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		public ManicTimeDatabaseActivityFetcher(ManicTimeDatabaseReader reader, ITimelineEntityFactory timelineEntityFactory)
		{
			_reader = reader;
			_timelineEntityFactory = timelineEntityFactory;
		}

		public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			// SelectMany is deferred, so no file is opened until the caller enumerates the result,
			// and each new enumeration reads the files again. Day numbers become midnights and
			// endDate counts as included, so startDate = endDate = d asks for d 00:00 up to d+1
			// 00:00. Groups and activities are made by the entity factory for each timeline.
			return timelines.SelectMany(timeline => _reader.GetActivities(timeline.SourceAddress,
				() => _timelineEntityFactory.Create<Group>(timeline),
				() => _timelineEntityFactory.Create<Activity>(timeline),
				startDate.AsStartDateTime(),
				(endDate + 1).AsStartDateTime()));
		}
	}
}
