// Stand-in of the Google Calendar v3 client library (not served by NuGet): the members the calendar
// plug-in calls. It answers from the account file named by GOOGLE_CALENDAR_ACCOUNT_FILE, read anew on
// each request, and refuses a service whose credential holds no access token.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public const string AccountFileVariable = "GOOGLE_CALENDAR_ACCOUNT_FILE";

        private readonly string _accessToken;

        public CalendarService(BaseClientService.Initializer initializer)
        {
            _accessToken = (initializer.HttpClientInitializer as UserCredential)?.Token?.AccessToken;
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>The signed-in account; without an access token the request is refused as the service refuses it.</summary>
        internal Account ReadAccount()
        {
            if (string.IsNullOrEmpty(_accessToken))
                throw new GoogleApiException("calendar", "Request is missing required authentication credential.") { HttpStatusCode = HttpStatusCode.Unauthorized };
            // Times are local, as the client library gives them; a time without an offset is taken as local.
            return JsonConvert.DeserializeObject<Account>(File.ReadAllText(Environment.GetEnvironmentVariable(AccountFileVariable)),
                new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local, DateParseHandling = DateParseHandling.None });
        }
    }

    /// <summary>The account file: its calendar list, the calendar colours by ColorId, and each calendar's events by calendar id.</summary>
    public class Account
    {
        public IList<CalendarListEntry> Calendars { get; set; } = new List<CalendarListEntry>();
        public IDictionary<string, ColorDefinition> Colors { get; set; } = new Dictionary<string, ColorDefinition>();
        public IDictionary<string, IList<Event>> Events { get; set; } = new Dictionary<string, IList<Event>>();
    }

    public class CalendarRequest<T>
    {
        private readonly CalendarService _service;
        private readonly Func<Account, T> _answer;

        internal CalendarRequest(CalendarService service, Func<Account, T> answer)
        {
            _service = service;
            _answer = answer;
        }

        public Task<T> ExecuteAsync() => Task.Run(() => Answer(_service.ReadAccount()));

        private protected virtual T Answer(Account account) => _answer(account);
    }

    public class CalendarListResource
    {
        private readonly CalendarService _service;

        internal CalendarListResource(CalendarService service) => _service = service;

        public CalendarRequest<CalendarList> List() => new CalendarRequest<CalendarList>(_service, a => new CalendarList { Items = a.Calendars });
    }

    public class ColorsResource
    {
        private readonly CalendarService _service;

        internal ColorsResource(CalendarService service) => _service = service;

        public CalendarRequest<Colors> Get() => new CalendarRequest<Colors>(_service, a => new Colors { Calendar = a.Colors });
    }

    public class EventsResource
    {
        private readonly CalendarService _service;

        internal EventsResource(CalendarService service) => _service = service;

        public ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

        /// <summary>The calendar's events that overlap [TimeMin, TimeMax): each ends after TimeMin and starts
        /// before TimeMax (the callers set both). All-day events run from their start date's midnight to
        /// their end date's. Instances of recurring events are stored as single events, so SingleEvents
        /// changes nothing here.</summary>
        public class ListRequest : CalendarRequest<Events>
        {
            private readonly string _calendarId;

            internal ListRequest(CalendarService service, string calendarId) : base(service, null) => _calendarId = calendarId;

            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public bool? SingleEvents { get; set; }

            private protected override Events Answer(Account account)
            {
                var events = account.Events.TryGetValue(_calendarId, out var found) ? found : new List<Event>();
                return new Events { Items = events.Where(e => Time(e.End) > TimeMin && Time(e.Start) < TimeMax).ToList() };
            }

            private static DateTime Time(EventDateTime time) =>
                time.DateTime ?? DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>A timed event has DateTime; an all-day event has only Date ("yyyy-MM-dd").</summary>
    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }
        public string Date { get; set; }
    }
}
