// The host's part of a run: loads every plug-in through the stand-in host, prints what each
// registered, then answers commands read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var container = StandInHost.Start(AppContext.BaseDirectory, null);
foreach (var retreiver in container.GetAllInstances<IDocumentRetreiver>())
    Console.WriteLine($"document retriever: {retreiver.GetType().FullName}");
foreach (var provider in container.GetAllInstances<IApplicationStatusProvider>())
    Console.WriteLine($"status provider: {provider.GetType().FullName}");
var registry = container.GetInstance<TimelineRegistry>();
foreach (var sourceType in registry.SourceTypes.Values)
    Console.WriteLine($"source type: {sourceType.TypeName}: timeline type {registry.TimelineTypes.ContainsKey(sourceType.TypeName)}, wizard {registry.AddTimelineViewModelFactories.ContainsKey(sourceType.TypeName)}, day view loader {registry.DayViewLoaders.ContainsKey(sourceType.TypeName)}, fetcher {registry.ActivityFetchers.ContainsKey(sourceType.TypeName)}");

const string Usage = "usage: document <process> [pid] [window title] | status <process> [pid] | dayview <timeline.json> <from> <to> | fetch <timeline.json> <firstDay> <lastDay> | signin <timeline.json>";
Console.WriteLine(Usage);
string line;
// Runs until standard input ends, when ReadLine gives null.
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so runs of spaces count as one and a blank line is skipped; a
    // window title joined back below has single spaces.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // The third word is a pid only when it parses as an int; otherwise pid stays null.
    int? pid = words.Length > 2 && int.TryParse(words[2], out var id) ? id : null;
    try
    {
        switch (words[0])
        {
            // Each case needs its word count; a command with too few words falls to default and
            // prints the usage.
            case "document" when words.Length > 1:
                var application = new ApplicationInfo { ProcessName = words[1], ProcessId = pid, WindowTitle = string.Join(" ", words.Skip(3)) };
                foreach (var retreiver in container.GetAllInstances<IDocumentRetreiver>())
                    Console.WriteLine($"{retreiver.GetType().Name}: {Answer(() => retreiver.GetDocument(application)?.ToString() ?? "no document")}");
                break;
            case "status" when words.Length > 1:
                var process = new ActiveProcess { ProcessName = words[1], ProcessId = pid };
                foreach (var provider in container.GetAllInstances<IApplicationStatusProvider>())
                    Console.WriteLine($"{provider.GetType().Name}: {Answer(() => provider.GetApplicationStatus(process, IntPtr.Zero)?.ToString() ?? "no opinion")}");
                break;
            case "dayview" when words.Length > 3:
                var timeline = LoadTimeline(words[1]);
                var done = new ManualResetEventSlim();
                // The load may finish on another thread; the loop waits up to 30 seconds for the
                // callback to set done, then moves on.
                registry.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
                    DateTime.Parse(words[2]), DateTime.Parse(words[3]), (results, exception) =>
                    {
                        foreach (var result in results)
                        {
                            Console.WriteLine($"{result.Key.DisplayName}: {(result.Value == null ? "no result" : $"{result.Value.Activities.Length} activities")}{(exception == null ? "" : $", failed: {exception.Message}")}");
                            // A null result was printed as "no result" above and gives no activity
                            // lines.
                            foreach (var activity in result.Value?.Activities ?? new Finkit.ManicTime.Plugins.Activities.Activity[0])
                                Console.WriteLine($"  {activity}");
                        }

                        done.Set();
                    });
                if (!done.Wait(TimeSpan.FromSeconds(30)))
                    Console.WriteLine("no answer");
                break;
            case "fetch" when words.Length > 3:
                var fetched = LoadTimeline(words[1]);
                foreach (var activity in registry.ActivityFetchers[fetched.TypeName].Enumerate(fetched,
                             WindowsDayStartShiftHelper.ToDayNumber(DateTime.Parse(words[2])), WindowsDayStartShiftHelper.ToDayNumber(DateTime.Parse(words[3])), null, false))
                    Console.WriteLine($"  {activity}");
                break;
            case "signin" when words.Length > 1:
                // A timeline of another type fails this cast and is reported by the catch below.
                var signedIn = (ExchangeCalendarTimeline)LoadTimeline(words[1]);
                container.GetInstance<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(signedIn);
                Console.WriteLine($"{signedIn.DisplayName}: signed in");
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e)
    {
        // A failure of one command, such as a bad date, a missing file or an unregistered type
        // name, is printed and the loop reads the next line.
        Console.WriteLine($"failed: {e.Message}");
    }
}

// A timeline file is what the host saves after a wizard: {"typeName", "key", "displayName", "properties"}.
Timeline LoadTimeline(string path)
{
    var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
    var timeline = container.GetInstance<ITimelineFactory>().Create((string)saved["typeName"], (string)saved["typeName"]);
    timeline.TimelineKey = (string)saved["key"];
    // Without displayName the name the factory gave is kept; without properties none are set.
    timeline.DisplayName = (string)saved["displayName"] ?? timeline.DisplayName;
    foreach (var property in (Newtonsoft.Json.Linq.JObject)saved["properties"] ?? new Newtonsoft.Json.Linq.JObject())
        timeline.Properties[property.Key] = property.Value;
    return timeline;
}

static string Answer(Func<string> ask)
{
    try
    {
        return ask();
    }
    catch (Exception e)
    {
        return $"failed: {e.GetType().Name}: {e.Message}";
    }
}
