/*
 * Code-behind for the wizard page that adds a calendar timeline; its constructor only builds the
 * XAML-defined layout, and the page's behavior lives in its view model.
 */
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }

        
    }
}
