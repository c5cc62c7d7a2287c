namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// One appointment folder of the mail client: its path name and its entry id.
    /// </summary>
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
