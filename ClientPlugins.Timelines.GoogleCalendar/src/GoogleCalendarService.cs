/*
 * Reads a Google account's calendar list and events for a timeline, asking only for read-only
 * calendar access and keeping each OAuth token in a file store under the timeline key. Each public
 * call builds its own CalendarService from stored or newly obtained credentials and disposes it
 * when the request ends. Event fetching loads the calendar color palette on first use and reuses
 * it afterwards. Calendar list entries are turned into WPF items with brushes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Color = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Null until the first GetCalendarEvents call fills it; once set, later calls skip the
        /// color request.
        /// </summary>
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "YOUR_CLIENT_SECRET";
            _clientId = "YOUR_CLIENT_ID";

            // Passing true makes the store treat keyPath as a full path rather than a folder under
            // the user's application data.
            _dataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets()
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };
                // The timeline key is the user key in the store, so each timeline keeps its own
                // token; with no stored token the broker starts an interactive sign-in.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    clientSecrets,
                    new[]
                    {
                        CalendarService.Scope.CalendarReadonly
                    },
                    timelineKey,
                    cancellationToken,
                    _dataStore).ConfigureAwait(false);
            }
            catch (System.ArgumentException)
            {
                // An ArgumentException from authorization becomes a plain Exception with a fixed
                // message, and the original is not attached.
                throw new System.Exception("Invalid credentials file");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey,
            System.DateTime from, System.DateTime to, string[] calendarIds)
        {
            // SetGoogleColors opens a separate service, so the first call authorizes twice.
            if(CalendarColors == null)
                await SetGoogleColors(timelineKey);
            
            using var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(
                calendarService, from, to, calendarIds, CalendarColors
            ).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);

            var result = await GoogleApiService.GetCalendarListAsync(
                calendarService
            );

            // Every converted entry starts unchecked.
            return result.Items.Select(ConvertCalendarMetadata).ToArray();
        }

        private async Task SetGoogleColors(string timelineKey)
        {
            using var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);

            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService); 
        }
        
        private Color ToWpf(int color)
        {
            // The int is read as 0xAARRGGBB, so 0xFF3366CC gives A=255, R=0x33, G=0x66, B=0xCC.
            var c = System.Drawing.Color.FromArgb(color);
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // CancellationToken.None means callers cannot cancel an interactive sign-in started
            // here.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "GoogleCalendarPlugin"
            });
        }
        
        private GoogleCalendarListItem ConvertCalendarMetadata(CalendarListEntry input)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = input.Summary,
                Id = input.Id,
                Description = input.Description,
                BackgroundColor = new SolidColorBrush(ToWpf(ColorHelper.ToArgb(input.BackgroundColor))),
            };
        }
    }
}
