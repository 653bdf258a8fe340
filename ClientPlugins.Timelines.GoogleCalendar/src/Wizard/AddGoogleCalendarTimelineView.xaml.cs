/*
 * Code-behind for a ViewControl whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.ReusableControls.SingleLineContainers;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public partial class AddGoogleCalendarTimelineView : ViewControl
	{
		public AddGoogleCalendarTimelineView()
		{
			this.InitializeComponent();
		}
	}
}
