// The host's part of a run: loads every plug-in through the stand-in host, prints what each
// registered, then answers commands read from standard input.
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var container = StandInHost.Start(AppContext.BaseDirectory, null);
foreach (var retreiver in container.GetAllInstances<IDocumentRetreiver>())
    Console.WriteLine($"document retriever: {retreiver.GetType().FullName}");
foreach (var provider in container.GetAllInstances<IApplicationStatusProvider>())
    Console.WriteLine($"status provider: {provider.GetType().FullName}");

const string Usage = "usage: document <process> [pid] [window title] | status <process> [pid]";
Console.WriteLine(Usage);
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    int? pid = words.Length > 2 && int.TryParse(words[2], out var id) ? id : null;
    try
    {
        switch (words[0])
        {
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
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"failed: {e.Message}");
    }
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
