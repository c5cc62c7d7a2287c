using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Plugins.Tests
{
    public class OutlookCalendarTests
    {
        [Fact]
        public void Plugin_RegistersItsType_AndTheWizardsCallGivesAnOutlookTimeline()
        {
            var container = PluginHost.Load("ClientPlugins.Timelines.OutlookCalendar");
            var registry = container.GetInstance<TimelineRegistry>();

            // More than one Outlook timeline may be added.
            Assert.True(registry.TimelineTypes[OutlookCalendarLoaderPlugin.TimelineTypeName].AllowMultipleInstances);
            Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarLoaderPlugin.TimelineTypeName]);
            Assert.IsType<OutlookCalendarTimeline>(container.GetInstance<ITimelineFactory>()
                .Create(OutlookCalendarLoaderPlugin.TimelineTypeName, OutlookCalendarLoaderPlugin.TimelineTypeName));
        }

        [Fact]
        public void DayView_ReportsThatNoOutlookIsReachable_ForThatTimeline()
        {
            var container = PluginHost.Load("ClientPlugins.Timelines.OutlookCalendar");
            var timeline = container.GetInstance<ITimelineFactory>().Create(OutlookCalendarLoaderPlugin.TimelineTypeName, null);
            ((OutlookCalendarTimeline)timeline).OutlookCalendars.Add(new OutlookCalendar { Name = "Calendar" });
            Dictionary<Timeline, DayViewLoadResult> results = null;
            Exception error = null;
            var done = new ManualResetEventSlim();

            // With no Outlook reachable, the COM failure is logged, and the timeline gets a null
            // result together with the error.
            var log = PluginHost.CaptureLog(() =>
            {
                container.GetInstance<TimelineRegistry>().DayViewLoaders[OutlookCalendarLoaderPlugin.TimelineTypeName].BeginLoad(
                    new Dictionary<Timeline, object> { [timeline] = null }, new DateTime(2025, 3, 5), new DateTime(2025, 3, 6),
                    (r, e) => { results = r; error = e; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            });

            Assert.Null(results[timeline]);
            Assert.NotNull(error);
            Assert.Contains("COMException", log);
        }

        [Fact]
        public void Groups_FirstKnownCategoryWins_ElseTheCalendarsGroup()
        {
            var groups = new OutlookGroups();
            var work = new Group { DisplayName = "Work" };
            var red = new Group { DisplayName = "Red Category" };
            var calendar = new Group { DisplayName = "Calendar" };
            // Red is added before Work, yet the order of the category string decides.
            groups.Add(red);
            groups.Add(work);
            groups.SetDefaultGroup(calendar);

            // Holiday is unknown and skipped, and Work is listed before Red Category.
            Assert.Same(work, groups.GetGroup("Holiday, Work, Red Category"));
            Assert.Same(calendar, groups.GetGroup("Holiday"));
            // An empty string falls back to the default group.
            Assert.Same(calendar, groups.GetGroup(""));
        }

        [Fact]
        public void Colors_EachOutlookColorNumberHasItsOwnColor()
        {
            // The color numbers 0 to 25 each map to a distinct value.
            var colors = Enumerable.Range(0, 26).Select(OutlookGroups.MapOutlookColorToColor).ToList();

            Assert.Equal(26, colors.Distinct().Count());
            // These pinned samples, together with the distinct count, catch a shifted table.
            Assert.Equal(0xD6252E, colors[1]);
            Assert.Equal(0x3267B8, colors[8]);
            Assert.Equal(0x1C1C1C, colors[15]);
            Assert.Equal(0x82375F, colors[25]);
        }
    }
}
