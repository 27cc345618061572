/*
 * Serializable record of one calendar feed: its name, color and URL.
 */
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Serializable]
    public class GoogleCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string URL { get; set; }
    }
}
