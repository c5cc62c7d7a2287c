/*
 * Pairs a calendar folder with a checked flag, so a bound list can present folders the user may
 * select. Each property setter raises PropertyChanged only when the stored value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        private OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Returning early on an unchanged value keeps bindings from getting notifications
                // when nothing changed.
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return outlookCalendarFolder; }
            set
            {
                // The == here compares references unless OutlookCalendarFolder overloads it, so an
                // equal but distinct instance still raises the event.
                if (outlookCalendarFolder == value)
                {
                    return;
                }

                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty handler means raising the event works even before anyone
        /// subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
