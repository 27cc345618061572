/*
 * Builds a feed request URL by appending start-min and start-max query parameters to the given
 * url, each written as a UTC XML date-time.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public static class GoogleCalendarUrlFactory
    {
        public static string GetTimelineQuery(string url, DateTimeOffset? fromTime, DateTimeOffset? toTime)
        {
            var queryBuilder = new StringBuilder(url);
            var queryParameters = new NameValueCollection();

            if (fromTime.HasValue)
            {
                // DateTime arguments convert implicitly to DateTimeOffset, with Local or
                // Unspecified kind read as local time before being shifted to UTC.
                queryParameters.Add("start-min", XmlConvert.ToString(fromTime.Value.UtcDateTime, XmlDateTimeSerializationMode.Utc));
            }

            if (toTime.HasValue)
            {
                queryParameters.Add("start-max", XmlConvert.ToString(toTime.Value.UtcDateTime, XmlDateTimeSerializationMode.Utc));
            }

            // With both bounds null, the url is returned unchanged. Otherwise the url must carry
            // no query of its own, since '?' is appended.
            if (queryParameters.Count > 0)
            {
                queryBuilder.AppendFormat("?{0}", string.Join("&", queryParameters.AllKeys
                    .Select(k => string.Format("{0}={1}", k, queryParameters[k]))
                    .ToArray()));
            }

            return queryBuilder.ToString();
        }
    }
}
