using System.Reflection;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

public class GoogleCalendarTests
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;
    private static readonly string ContentDir = Path.Combine(Parts.DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");

    public GoogleCalendarTests()
    {
        // The constructor runs before every test and restores the data path, because some tests
        // replace it or clear it.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_DATA", Path.Combine(AppContext.BaseDirectory, "Data", "GoogleCalendar", "calendar.json"));
    }

    private static Timeline Timeline(params string[] calendars)
    {
        // Each timeline gets a new key whose token is stored in the content folder, so
        // authorization never opens a browser.
        var key = Guid.NewGuid().ToString();
        new FileDataStore(ContentDir, true).StoreAsync(key, new TokenResponse { AccessToken = "a", RefreshToken = "r", IssuedUtc = DateTime.UtcNow }).Wait();
        return Parts.Host.Registry.Restore(Type, $"{{\"TimelineKey\":\"{key}\",\"Properties\":{{\"calendarsToShow\":[\"{string.Join("\",\"", calendars)}\"]}}}}");
    }

    private static (Activity[] Activities, Exception Error) DayView(Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(Activity[], Exception)>();
        // The timeline's timestamp is passed as its value. The call blocks until the loader calls
        // back.
        Parts.Host.Registry.DayViewLoaders[Type].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, to,
            (result, error) => done.TrySetResult((result[timeline]?.Activities, error)));
        return done.Task.Result;
    }

    private static string Line(Activity a) => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:X8}]";

    [Fact]
    public void PluginRegistersItsTimelineSourceFetcherLoaderAndWizard()
    {
        var registry = Parts.Host.Registry;
        Assert.True(registry.TimelineTypes[Type].AllowMultipleInstances);
        Assert.True(registry.SourceTypes.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.IsType<GoogleCalendarTimeline>(registry.Create(Type, "k"));
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void DayViewAnswersTimedEventsOfTheSelectedCalendarsClippedAndColoured()
    {
        // Only timed events of the two selected calendars appear. Late call ends at 05 00:00, the
        // end of the requested range.
        var (activities, error) = DayView(Timeline("work@example.com", "home@example.com"), new DateTime(2025, 3, 4), new DateTime(2025, 3, 5));

        Assert.Null(error);
        Assert.Equal(new[]
        {
            "04 11:00-04 12:30 Planning @ Room 2 [Work FF9FE1E7]",
            "04 23:00-05 00:00 Late call [Home FFD06B64]",
        }, activities.Select(Line));
    }

    [Fact]
    public void ActivitiesRunFromTheLastDayBackNewestFirst()
    {
        // Days run from the last one backwards, and within a day the newest event comes first. The
        // details hold the title, a newline, then the description.
        var activities = Parts.Host.Registry.ActivityFetchers[Type].Enumerate(Timeline("work@example.com"), 20250303, 20250304, null, DefaultNodeBehavior.Collapsed);

        Assert.Equal(new[]
        {
            "04 11:00-04 12:30 Planning @ Room 2 [Work FF9FE1E7]",
            "03 13:00-03 15:00 Review [Work FF9FE1E7]",
            "03 09:00-03 09:30 Standup @ Room 1 [Work FF9FE1E7]",
        }, activities.Select(Line));
        Assert.Equal("Standup @ Room 1" + Environment.NewLine + "Daily", activities.Last().DetailsDescription);
        // This range crosses the end of February. The event on the 4th falls outside it and is
        // left out.
        Assert.Equal(new[]
        {
            "03 13:00-03 15:00 Review [Work FF9FE1E7]",
            "03 09:00-03 09:30 Standup @ Room 1 [Work FF9FE1E7]",
            "28 16:00-28 17:00 Month close [Work FF9FE1E7]",
        }, Parts.Host.Registry.ActivityFetchers[Type].Enumerate(Timeline("work@example.com"), 20250228, 20250303, null, DefaultNodeBehavior.Collapsed).Select(Line));
    }

    [Fact]
    public async Task AuthorizeWithAStoredTokenGivesTheCredentialWithoutABrowser()
    {
        var key = Timeline().TimelineKey;
        var service = Parts.Host.Services.GetRequiredService<GoogleCalendarService>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var credential = await service.GetCredentialsAsync(key, timeout.Token);

        Assert.Equal(key, credential.UserId);
        Assert.Equal("r", credential.Token.RefreshToken);
    }

    private static AddGoogleCalendarTimelineViewModel Wizard(Timeline edited = null)
    {
        var wizard = (AddGoogleCalendarTimelineViewModel)Parts.Host.Registry.AddTimelineViewModelFactories[Type]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = edited };
        return wizard;
    }

    private static bool TryApply(AddGoogleCalendarTimelineViewModel wizard) =>
        (bool)typeof(AddGoogleCalendarTimelineViewModel).GetMethod("TryApply", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, null);

    /// <summary>
    /// The status flag is reset so the wait sees the result of this attempt. Parts.Log returns what
    /// was logged during the attempt.
    /// </summary>
    private static string Authorize(AddGoogleCalendarTimelineViewModel wizard) => Parts.Log(() =>
    {
        wizard.ConnectionStatusVisible = false;
        wizard.AuthorizeCommand.Execute(null);
        Assert.True(SpinWait.SpinUntil(() => wizard.ConnectionStatusVisible, TimeSpan.FromSeconds(20)));
    });

    [Fact]
    public void WizardSignsInAgainAfterAFailedSignInAndCreatesTheRegisteredTimeline()
    {
        var wizard = Wizard();
        // The key is a private field. Writing a broken token under the FileDataStore name "type
        // full name-key" makes sign-in fail, and the JsonReaderException is logged once.
        var key = (string)typeof(AddGoogleCalendarTimelineViewModel).GetField("TimelineKey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        File.WriteAllText(Path.Combine(ContentDir, typeof(TokenResponse).FullName + "-" + key), "not a token");

        Assert.Single(Authorize(wizard).Split("JsonReaderException").Skip(1));
        Assert.False(wizard.ConnectionSuccessful);

        // With a valid token and an empty calendar list, sign-in succeeds even though there are no
        // calendars to show.
        new FileDataStore(ContentDir, true).StoreAsync(key, new TokenResponse { AccessToken = "a", RefreshToken = "r", IssuedUtc = DateTime.UtcNow }).Wait();
        var noCalendars = Path.Combine(Parts.TempDir(), "calendar.json");
        File.WriteAllText(noCalendars, "{\"calendarList\":{\"items\":[]}}");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_DATA", noCalendars);
        Authorize(wizard);
        Assert.True(wizard.ConnectionSuccessful);
        Assert.Empty(wizard.CalendarList);

        // Checking a calendar by hand lets TryApply add the timeline, with this source type, key
        // and calendar.
        wizard.CalendarList = new[] { new GoogleCalendarListItem { Id = "work@example.com", IsChecked = true } };
        Assert.True(TryApply(wizard));
        var timeline = Assert.IsType<GoogleCalendarTimeline>(Assert.Single(wizard.State.AddedTimelines));
        Assert.Same(Parts.Host.Registry.TimelineTypes[Type], timeline.TimelineType);
        Assert.Equal((GoogleCalendarPlugin.SourceTypeName, key), (timeline.SourceTypeName, timeline.TimelineKey));
        Assert.Equal(new[] { "work@example.com" }, timeline.CalendarsToShow);
    }

    [Fact]
    public void WizardEditingWhileTheCalendarIsUnreachableShowsTheErrorAndAsksForACalendar()
    {
        // Without calendar data, loading fails with InvalidOperationException. TryApply then fails
        // and replaces Error with an ArgumentException that asks for a calendar.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_DATA", null);
        var wizard = Wizard(Timeline("work@example.com"));

        Parts.Log(() =>
        {
            wizard.OnViewLoaded(false);
            Assert.True(SpinWait.SpinUntil(() => wizard.Error != null, TimeSpan.FromSeconds(20)));
            Assert.IsType<InvalidOperationException>(wizard.Error);
            Assert.False(TryApply(wizard));
        });
        Assert.IsType<ArgumentException>(wizard.Error);
    }

    [Fact]
    public void AnUnknownCalendarEndsTheDayViewInItsError()
    {
        // An unknown calendar ends the load with an error naming it. The message may be inside an
        // inner exception.
        var (activities, error) = DayView(Timeline("gone@example.com"), new DateTime(2025, 3, 3), new DateTime(2025, 3, 4));

        Assert.Null(activities);
        Assert.Contains("gone@example.com", (error.InnerException ?? error).Message);
    }
}
