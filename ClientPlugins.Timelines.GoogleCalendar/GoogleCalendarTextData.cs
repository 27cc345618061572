/*
 * Serializable holder for the list of calendars that a timeline stores as its text data. The list
 * stays null until it is assigned.
 */
using System.Collections.Generic;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [System.Serializable]
    public class GoogleCalendarTextData
    {
        private List<GoogleCalendar> _googleCalendars;

        public List<GoogleCalendar> GoogleCalendars
        {
            get
            {
                return _googleCalendars;
            }

            set
            {
                _googleCalendars = value;
            }
        }
    }
}
