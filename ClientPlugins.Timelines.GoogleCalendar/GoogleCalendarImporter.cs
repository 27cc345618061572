/*
 * Downloads calendar feeds as XML, deserializes them into FeedDto and turns their entries into
 * activities clipped to a time window. GetEvents gives each calendar its own group and passes it
 * to GetEventsFromOneSource, which builds the request URL through GoogleCalendarUrlFactory.
 * GetCalendarName uses the same fetch only to read a feed's title. No exceptions are caught here,
 * so network or parse failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins.AtomFeed;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Http;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Xml;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public static class GoogleCalendarImporter
    {
        public static Activity[] GetEvents(IEnumerable<GoogleCalendar> calendars,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            DateTime from,
            DateTime to)
        {
            // Calendars are fetched one after another, and their activities are flattened into a
            // single array. Every activity from one calendar shares that calendar's group, whose
            // SourceId is the feed URL.
            return calendars.SelectMany(c =>
            {
                var group = createGroup();
                group.DisplayName = c.Name;
                group.Color = c.Color;
                group.SourceId = c.URL;

                return GetEventsFromOneSource(c.URL, group,
                        createActivity, from, to);
            }).ToArray();
        }

        private static Activity[] GetEventsFromOneSource(string url, Group group, Func<Activity> createActivity, DateTime from, DateTime to)
        {
            var xs = new MemoryXmlSerializer<FeedDto>();

            FeedDto dto;
            using (var stream = new HttpStream(GoogleCalendarUrlFactory.GetTimelineQuery(url, from, to)))
            {
                var xml = stream.GetAllText();

                dto = xs.Deserialize(xml);
            }
            if (dto.Entries != null)
            {
                // These are the ids referenced by any entry's OriginalEvent. Entries carrying one
                // of these ids are dropped below, so only the entries that reference them remain.
                var originalEventIds = dto.Entries.Where(e => e.OriginalEvent != null).Select(e => e.OriginalEvent.Id);

                return dto.Entries.Where(e => originalEventIds.All(en => en != e.Id) && e.Times != null)
                    .Where(e => e.Times.EndTime > from)
                    .ToList()
                    .Where(e => !e.AllDayEvent() || e.Times.StartTime.ToLocalTime().DateTime.FromUnshiftedDateTime() <= from.AsStartDate())
                    .Select(e =>
                    {
                        var activity = createActivity();

                        activity.SourceId = e.Id;
                        activity.DisplayName = e.Title + (!string.IsNullOrEmpty(e.Where.Location) ? (" (" + e.Where.Location + ")") : "");
                        activity.Group = group;
                        activity.AdditionalData = e.Description;

                        // An all-day event covers the whole window and is marked inactive. A timed
                        // event is clipped to the window: for example, an 08:00–10:00 event in a
                        // 09:00–17:00 window becomes 09:00–10:00.
                        if (e.AllDayEvent())
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            if(activity is Oblatix.ManicTime.Common.Core.Activities.ICanSetIsActive)
                            {
                                ((Oblatix.ManicTime.Common.Core.Activities.ICanSetIsActive)activity).SetIsActive(false);
                            }
                        }
                        else
                        {

                            activity.StartTime = from > e.Times.StartTime.ToLocalTime() ? from : e.Times.StartTime.ToLocalTime();
                            activity.EndTime = to < e.Times.EndTime.ToLocalTime() ? to : e.Times.EndTime.ToLocalTime();
                        }
                        if (activity is Oblatix.ManicTime.Common.Core.Activities.ICanSetIsActive)
                        {
                            ((Oblatix.ManicTime.Common.Core.Activities.ICanSetIsActive)activity).SetIsActive(!e.AllDayEvent());
                        }
                        return activity;
                    })
                    .ToArray();
            }

            return new Activity[0];
        }

        public static string GetCalendarName(string url)
        {
            var xs = new MemoryXmlSerializer<FeedDto>();
            FeedDto dto;
            // The query covers only the current day, and only the feed title is read from the
            // result.
            using (var stream = new HttpStream(GoogleCalendarUrlFactory.GetTimelineQuery(url, Clock.Now().Date, Clock.Now().Date.AddDays(1))))
            {
                var xml = stream.GetAllText();

                dto = xs.Deserialize(xml);
            }

            return dto.Title;
        }
    }
}
