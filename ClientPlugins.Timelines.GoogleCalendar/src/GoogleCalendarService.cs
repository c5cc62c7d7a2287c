/*
 * Reads a user's Google Calendar data through the Calendar API with read-only scope, authorizing
 * per timeline key and keeping OAuth tokens in a file store at the given path. Each public call
 * gets a credential, builds a CalendarService with it and sends requests. GetCalendarEvents loads
 * the calendar color palette first if CalendarColors is still null, then lists calendars, filters
 * them by id and fetches each one's events into a CalendarGroup. GetCalendarList turns the
 * calendar list into unchecked items with brushes made from each calendar's background color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Color = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _fileDataStore;
        private readonly string _googleClientId;
        private readonly string _googleClientSecret;

        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            _googleClientSecret = Configurator.GoogleClientSecret;
            _googleClientId = Configurator.GoogleClientId;
            // The true argument makes FileDataStore use keyPath as a full folder path instead of a
            // folder under the user's application data.
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        public async Task GetColors(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = Configurator.GoogleApplicationName,
            });
            var colors = await service.Colors.Get().ExecuteAsync();

            // Maps a color id to its definition. GetCalendarEvents reloads it only while it is
            // null, so one palette serves all later calls.
            CalendarColors = colors.Calendar;
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, 
            CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientSecret = _googleClientSecret,
                    ClientId = _googleClientId,
                };

                var scopes = new[] { CalendarService.Scope.CalendarReadonly };

                // timelineKey is the user key in the token store, so each timeline keeps its own
                // stored token; without one the broker starts the browser sign-in.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, timelineKey,
                            cancellationToken, _fileDataStore)
                        .ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException raised during authorization is replaced by a plain
                // Exception with this hint; the original is not attached as inner exception.
                throw new Exception(
                    "Make sure you're using a build of this plugin with valid Google authentication keys");
            }
        }

        public async Task<CalendarGroup[]> GetCalendarEvents(
            string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            if (CalendarColors == null)
            {
                await GetColors(timelineKey);
            }

            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = Configurator.GoogleApplicationName,
            });

            var calendarList = await service.CalendarList.List().ExecuteAsync();

            // A null calendarIds keeps every calendar. Otherwise only listed ids pass: ids ["a"]
            // against calendars a and b keep only a.
            var calendarEntries = calendarList.Items.Where(
                x => calendarIds?.Contains(x.Id) ?? true);

            var calendarGroups = new List<CalendarGroup>();


            foreach (var calendarEntry in calendarEntries)
            {
                // Calendars are queried one after another, one events request each, reusing this
                // service and its credential.
                var events = await GetCalendarEvents(service, calendarEntry.Id, from, to);
                    
                var calendarGroup = new CalendarGroup
                {
                    Id = calendarEntry.Id,
                    Title = calendarEntry.Summary,
                    Color = ColorHelper.ToRgb(CalendarColors[calendarEntry.ColorId].Background),
                    CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                };

                calendarGroups.Add(calendarGroup);
            }
            
            return calendarGroups.ToArray();
        }

        /// <summary>
        /// Overload that takes an already authorized service, so the caller controls credentials.
        /// </summary>
        public async Task<Events> GetCalendarEvents(CalendarService service,string calendarId, DateTime from, DateTime to)
        {
            var eventsResource = service.Events.List(calendarId);
            eventsResource.TimeMin = from;
            eventsResource.TimeMax = to;
            // SingleEvents expands recurring events into separate instances within the TimeMin to
            // TimeMax window.
            eventsResource.SingleEvents = true;

            return await eventsResource.ExecuteAsync();
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = Configurator.GoogleApplicationName,
            });

            var calendarList = await service.CalendarList.List().ExecuteAsync();
            return calendarList.Items.Select(ToGoogleCalendarListItem).ToArray() ;

        }

        private Color ToColor(int colorNumber)
        {
            // The int is read as 0xAARRGGBB: 0xFF336699 gives A 255, R 0x33, G 0x66, B 0x99, which
            // is rebuilt as a WPF color.
            var color = System.Drawing.Color.FromArgb(colorNumber);
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry x)
        {
            // Every item starts unchecked; the brush comes from the entry's BackgroundColor string
            // via ColorHelper.ToArgb and ToColor.
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = x.Summary,
                Id = x.Id,
                Description = x.Description,
                BackgroundColor = new System.Windows.Media.SolidColorBrush(ToColor(ColorHelper.ToArgb(x.BackgroundColor)))
            };
        }
    }
}
