// Runs the Graph calendar-view stand-in: dotnet run --project stubs/GraphCalendar -- <events.json> <token> [port]
using System;
using System.Threading;
using GraphCalendar;

using var server = new GraphCalendarServer(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
Console.WriteLine($"Graph calendar stand-in: GRAPH_BASE_URL={server.BaseUrl}");
Thread.Sleep(Timeout.Infinite);
