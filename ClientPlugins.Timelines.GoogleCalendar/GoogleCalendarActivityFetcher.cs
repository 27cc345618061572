/*
 * Supplies activities for search across calendar timelines by fetching each timeline's calendar
 * feeds over a day range, with groups and activities created through the injected entity factory.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        public IEnumerable<Oblatix.ManicTime.Plugins.Activities.Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            // Each timeline must be a GoogleCalendarTimeline or the cast throws. SelectMany is
            // lazy, so feeds are only downloaded as the result is enumerated. The query and
            // matchAdditionalData arguments are not used here.
            return timelines.SelectMany(timeline => GoogleCalendarImporter.GetEvents(
                ((GoogleCalendarTimeline)timeline).GoogleCalendars,
                () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(timeline),
                () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Activities.Activity>(timeline),
                startDate.AsStartDateTime(),
                (endDate + 1).AsStartDateTime()));
        }
    }
}
