/*
 * Code-behind for the wizard page; it only builds the controls that the XAML defines.
 */
using Oblatix.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ManicTimeDatabase.Wizard
{
	public partial class AddManicTimeDatabaseSourceTimelineView : ViewControl
	{
		public AddManicTimeDatabaseSourceTimelineView()
		{
			InitializeComponent();
		}
	}
}
