/*
 * Code-behind for the wizard view. Its constructor loads the layout defined in XAML through
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public partial class AddGoogleCalendarTimelineView : ViewControl
{
    public AddGoogleCalendarTimelineView()
      : base()
    {
        this.InitializeComponent();
    }
}
