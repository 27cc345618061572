/*
 * Drives a single wizard step that creates a Google Calendar timeline or edits the one held in
 * State. The view binds to Url, Title and UpdateInterval, and OnViewLoaded fills them from an
 * edited timeline. On advancing, CanMoveToNextPage repairs the interval and calls
 * CreateOrUpdateTimeline, which turns each URL line into a calendar and adds or updates the
 * timeline in State. A failure stores the exception in Error and shows the connection status,
 * which the next Url edit hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
		readonly ITimelineFactory _timelineFactory;
        readonly ITimelineEntityFactory _timelineEntityFactory;
        string _url;
        string _title;
        string _updateInterval;
        bool _connectionStatusVisible;
        Exception _error;

        public string Url
		{
			get { return _url; }
			set
			{
				if (_url == value)
					return;
				_url = value;
				OnPropertyChanged("Url");
                OnUpdateNavigation();
                // Editing the URL hides the status left by an earlier failed attempt.
                OnUrlChanged();
			}
		}
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            Name = Translation.Current["GoogleCalendar"];
            Title = Translation.Current["GoogleCalendar"];
            // The interval is in seconds, and this is the same value CanMoveToNextPage restores
            // for non-integer input.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                // Rebuilds the multi-line text with one URL per line and a trailing newline;
                // CreateOrUpdateTimeline splits on the same separator and drops the empty last
                // entry.
                Url = ((GoogleCalendarTimeline) State.EditedTimeline).GoogleCalendars.Aggregate("",
                    (s, g) => s + g.URL + Environment.NewLine);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["GoogleCalendar"]
                    : State.EditedTimeline.DisplayName;
                // For example, a 30-minute interval shows as "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            }
        }

        public override bool CanMoveToNextPage()
        {
            int i;
            // Text such as "abc" or "1.5" is reset to "60" before the timeline is built, so the
            // later int.Parse receives an integer.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out i))
            {
                UpdateInterval = "60";
            }
            // An empty URL or a failed build keeps the wizard on this page.
            if (!string.IsNullOrEmpty(Url) && CreateOrUpdateTimeline())
            {
                return true;
            }
            ConnectionStatusVisible = true;
            return false;
        }

        void OnUrlChanged()
        {
            if (ConnectionStatusVisible)
                ConnectionStatusVisible = false;
        }

        bool CreateOrUpdateTimeline()
        {
            // Skips blank lines and rewrites a URL ending in "basic" to end in "full", e.g.
            // ".../private/basic" becomes ".../private/full".
            var validUrls = Url.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
				.Select(u => u.EndsWith("basic") ? u.Substring(0, u.Length - 5) + "full" : u );
			// validUrls is a lazy query, so it is enumerated again when the calendars are built.
			if (validUrls.Count() > 0)
			{
			    try
                {
					GoogleCalendarTimeline gTimeline;
					if (State.EditedTimeline == null)
					{
						gTimeline =  (GoogleCalendarTimeline)_timelineFactory.Create(
							"ManicTime/GoogleCalendar", 
							"ManicTime/Generic/Group");
						// Only a new timeline gets its source type set; an edited one keeps its
						// own.
						gTimeline.SourceTypeName = "ManicTime/GoogleCalendar";
					}
					else
					{
						gTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
					}

                	// Any exception from name lookup, color lookup or saving is caught below,
                	// stored in Error, and makes the method return false.
                	List<GoogleCalendar> calendars = validUrls.Select(url => new { url, name = GoogleCalendarImporter.GetCalendarName(url) }).Select(c => new GoogleCalendar()
					{
						URL = c.url,
						Name = c.name,
						Color = GetGroupColor(c.url)
					}).ToList();
					gTimeline.GoogleCalendars = calendars;
					gTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["GoogleCalendar"];
					// The 1800-second fallback only applies to an empty interval, which
					// CanMoveToNextPage has normally already replaced.
					gTimeline.UpdateInterval =
						TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 1800 : int.Parse(UpdateInterval));
					gTimeline.SourceAddress = "";

					// The same null check as above chooses between adding a new timeline and
					// updating the edited one.
					if (State.EditedTimeline == null)
					{
						State.AddTimeline(gTimeline);
					}
					else
					{
						State.UpdateTimeline(gTimeline);
					}
					return true;

                }
                catch (Exception e)
                {
                    Error = e;
                }
			}
		    return false;
		}

		/// <summary>
		/// Keeps the stored color of a URL already on the edited timeline, compared after the
		/// "basic" rewrite, and gives other URLs a random color.
		/// </summary>
		private int GetGroupColor(string url)
		{
			if (State.EditedTimeline != null)
			{
				// SingleOrDefault throws if the edited timeline lists the same URL twice.
				var gCal = ((GoogleCalendarTimeline)State.EditedTimeline).GoogleCalendars.SingleOrDefault(o => o.URL == url);
				if (gCal != null)
					return gCal.Color;
			}
			return RandomColorGenerator.GetRandomColor();
		}

        /// <summary>
        /// Returning null together with IsLastPage being true makes this step the final one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }
    }
}
