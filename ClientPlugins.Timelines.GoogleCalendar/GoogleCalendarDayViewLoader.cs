/*
 * Loads calendar events for the day view in a work item queued through ThreadHelper, reporting
 * each timeline separately through onLoadComplete. The events come from GoogleCalendarImporter
 * over the requested local time range, so one slow or failing timeline does not hold back or
 * discard the results of the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            Oblatix.ManicTime.Shared.Helpers.ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Only the dictionary keys are used and the timestamp values are ignored.
                    // onLoadComplete fires once per timeline with a one-entry dictionary.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(GoogleCalendarImporter.GetEvents(
                                ((GoogleCalendarTimeline)t).GoogleCalendars,
                                    () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(timeline),
                                    () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Activities.Activity>(timeline),
                                    fromLocalTime,
                                    toLocalTime), new Oblatix.ManicTime.Plugins.Folders.Folder[0], null)),
                                    null);
                        }
                        catch (Exception e)
                        {
                            // A failed timeline is reported with a null result and its exception,
                            // and the loop moves on to the next one.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached when something throws outside the per-timeline handling, such as
                    // onLoadComplete inside the inner catch. Every timeline is then reported as
                    // null with that exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
