namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Translation keys of this plug-in's texts.
    /// </summary>
    public static class Localization
    {
        public static class Module
        {
            /// <summary>
            /// Each value is its own class and member name, used as the key to look up.
            /// </summary>
            public const string DisplayName = "Module.DisplayName";
        }

        public static class EditTimelinePage
        {
            public const string TimelineDisplayNameWatermarkText = "EditTimelinePage.TimelineDisplayNameWatermarkText";
        }
    }
}
