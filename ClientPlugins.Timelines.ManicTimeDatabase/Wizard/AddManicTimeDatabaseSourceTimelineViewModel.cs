/*
 * Wizard page that adds a timeline fed from a ManicTime database file, or edits one. The user
 * gives a path and a title. On moving on, a test read checks that the file opens and holds the
 * expected tables. On success, the source type, path and display name are written onto the edited
 * timeline or a new one, which is recorded in the wizard state as updated or added. It is a single
 * page: there is no next page and it is always the last. State must be set before OnViewLoaded,
 * which fills the fields from the edited timeline.
 */
using System;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ManicTimeDatabase.Wizard
{
	public class AddManicTimeDatabaseSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ManicTimeDatabaseReader _reader;
		private string _databasePath;
		private string _title;
		private bool _connectionStatusVisible;
		private Exception _error;

		public string DatabasePath
		{
			get { return _databasePath; }
			set
			{
				if (_databasePath == value)
					return;
				_databasePath = value;
				OnPropertyChanged("DatabasePath");
				OnUpdateNavigation();
				// A status shown after a failed attempt belongs to the old path, so changing the
				// path hides it.
				ConnectionStatusVisible = false;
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

		public AddManicTimeDatabaseSourceTimelineViewModel(ITimelineFactory timelineFactory, ManicTimeDatabaseReader reader)
		{
			_timelineFactory = timelineFactory;
			_reader = reader;
			Name = Translation.Current[ManicTimeDatabaseLoaderPlugin.TranslationKeyManicTimeDatabase];
			// The title starts as the translated source name, so an untouched title field shows
			// it.
			Title = Name;
			HelpTopic = WebTopics.HelpAddManicTimeDatabaseTimeline;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			if (State.EditedTimeline != null)
			{
				// This goes through the setter, so it also hides any connection status.
				DatabasePath = State.EditedTimeline.SourceAddress;
				Title = State.EditedTimeline.DisplayName;
			}
		}

		public override bool CanMoveToNextPage()
		{
			try
			{
				if (!string.IsNullOrEmpty(DatabasePath))
				{
					// The activities are discarded. The read only proves that the file opens
					// read-only and answers the query. Any exception lands in the catch and
					// becomes Error.
					_reader.GetActivities(DatabasePath, () => new Group(), () => new Activity(), DateTime.Today, DateTime.Today);

					var timeline = State.EditedTimeline ?? _timelineFactory.Create("ManicTime/Generic/Group", "ManicTime/Generic/Group");
					timeline.SourceTypeName = ManicTimeDatabaseLoaderPlugin.SourceTypeName;
					timeline.SourceAddress = DatabasePath;
					// An empty title falls back to the source name.
					timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Name;

					// An edited timeline is changed in place and reported as updated. A new one is
					// reported as added.
					if (State.EditedTimeline == null)
					{
						State.AddTimeline(timeline);
					}
					else
					{
						State.UpdateTimeline(timeline);
					}
					return true;
				}
			}
			catch (Exception e)
			{
				Error = e;
			}
			// This is reached both for an empty path, where Error stays unset, and after an
			// exception. In either case the status is shown and the wizard stays on this page.
			ConnectionStatusVisible = true;
			return false;
		}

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
