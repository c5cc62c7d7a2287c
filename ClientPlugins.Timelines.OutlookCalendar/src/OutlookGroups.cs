using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The groups of one import: one for each category of the mail client, and the default group of
    /// the calendar being read.
    /// </summary>
    public class OutlookGroups
    {
        /// <summary>
        /// Red, green and blue of each category colour number, from 0 (none, a light gray) to 25
        /// (dark maroon).
        /// </summary>
        private static readonly int[,] Colors =
        {
            {224, 224, 224}, {214, 37, 46}, {240, 108, 21}, {255, 202, 76}, {255, 254, 61}, {74, 182, 63},
            {64, 189, 149}, {133, 154, 82}, {50, 103, 184}, {97, 61, 180}, {163, 78, 120}, {196, 204, 221},
            {140, 156, 189}, {196, 196, 196}, {165, 165, 165}, {28, 28, 28}, {175, 30, 37}, {177, 79, 13},
            {171, 123, 5}, {153, 148, 0}, {53, 121, 43}, {46, 125, 100}, {95, 108, 58}, {42, 81, 145},
            {80, 50, 143}, {130, 55, 95}
        };

        private readonly List<Group> groups = new List<Group>();

        private Group defaultGroup;

        public void Add(Group group)
        {
            groups.Add(group);
        }

        public void SetDefaultGroup(Group group)
        {
            defaultGroup = group;
        }

        /// <summary>
        /// The group of the first known category in the comma-separated text, else the default
        /// group. Names match as the mail client spells them.
        /// </summary>
        public Group GetGroup(string categories)
        {
            return categories.Split(',')
                .Select(name => groups.FirstOrDefault(group => group.DisplayName == name.Trim()))
                .FirstOrDefault(group => group != null) ?? defaultGroup;
        }

        public static int MapOutlookColorToColor(int outlookColor)
        {
            return ColorHelper.RgbValuesToColor(Colors[outlookColor, 0], Colors[outlookColor, 1], Colors[outlookColor, 2]);
        }
    }
}
