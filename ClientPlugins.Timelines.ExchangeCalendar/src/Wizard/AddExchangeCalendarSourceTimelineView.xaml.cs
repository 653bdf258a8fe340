/*
 * Hosts a wizard page view and loads its XAML-defined controls through InitializeComponent when
 * constructed.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
	public AddExchangeCalendarSourceTimelineView()
	{
		this.InitializeComponent();
	}
}
