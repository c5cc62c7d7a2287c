using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar of the account in the wizard list; checking it raises PropertyChanged.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Writing the current value again raises nothing; only a real change notifies
                // listeners.
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                // Raised after the field changes, so a handler that reads IsChecked sees the new
                // value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public string Summary { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }

        public Brush BackgroundColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
