/*
 * A timeline whose calendar list is stored in its TextData string through a TextDataSerializer, so
 * the string and the GoogleCalendars list are two views of the same state.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        private TextDataSerializer<GoogleCalendarTextData> _textDataSerializer;
        private TextDataSerializer<GoogleCalendarTextData> TextDataSerializer
        {
            get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<GoogleCalendarTextData>()); }
        }

        public override string TextData
        {
            get { return TextDataSerializer.TextData; }
            set { TextDataSerializer.TextData = value; }
        }

        public List<GoogleCalendar> GoogleCalendars
        {
            get
            {
                // When no list is stored yet, an empty one is assigned through the setter and
                // returned. Callers therefore never receive null, and later reads return that same
                // list.
                return TextDataSerializer.Data.GoogleCalendars ?? (GoogleCalendars = new List<GoogleCalendar>());
            }
            set
            {
                // SetValue receives a reference-equality check and the assignment as separate
                // delegates.
                TextDataSerializer.SetValue(
                    () => TextDataSerializer.Data.GoogleCalendars == value,
                    () => { TextDataSerializer.Data.GoogleCalendars = value; });
            }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
