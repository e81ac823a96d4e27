using System.Reflection;
using System.Text;
using Regex = System.Text.RegularExpressions.Regex;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using GraphCalendar;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    private const string Query = "U/ampm=AM/kindclub=K/ampm=PMR|.*$";
    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "../../../Data/ExchangeCalendar");
    /// <summary>
    /// A single local Graph server serves graph.json to every test. The static constructor points
    /// GRAPH_BASE_URL at it before any test runs.
    /// </summary>
    private static readonly GraphCalendarServer Graph = new GraphCalendarServer(0, Path.Combine(DataDir, "graph.json")).Start();

    static ExchangeCalendarTests() => Environment.SetEnvironmentVariable("GRAPH_BASE_URL", Graph.BaseUrl);

    private static T Get<T>() => Parts.Host.Services.GetRequiredService<T>();

    private static ExchangeCalendarTimeline Timeline(params string[] calendars)
    {
        // EXPIRES_ON becomes a Unix time one hour ahead, so the cached token is still valid. The
        // sign-in test checks for more than 50 minutes of validity.
        var cache = File.ReadAllText(Path.Combine(DataDir, "msal-cache.json")).Replace("EXPIRES_ON", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString());
        var timeline = (ExchangeCalendarTimeline)Parts.Host.Registry.Create(Type, null);
        // A stale access token and an empty expiry force the token to come from the serialized
        // cache. The credentials tests expect "graph-token-001", not "old".
        timeline.AccessToken = "old";
        timeline.ValidUntilUtc = "";
        // The cache is stored as one int per UTF-8 byte.
        timeline.SerializedTokenCache = Encoding.UTF8.GetBytes(cache).Select(b => (int)b).ToArray();
        // With no calendars given, SelectedCalendars is null. The import of day 10 then puts its
        // events in group None.
        timeline.SelectedCalendars = calendars.Length == 0 ? null : calendars;
        timeline.Name = "Exch";
        timeline.Query = Query;
        return timeline;
    }

    private static ExchangeCalendarTimeline SignIn(ExchangeCalendarTimeline timeline)
    {
        // The timeline's options are copied into the global credentials before the silent refresh,
        // because the refresh reads from there.
        Get<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        Get<Office365Authentication>().RefreshTokenSilentlyAsync(false, CancellationToken.None).Wait();
        return timeline;
    }

    private static string[] Show(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.DisplayName ?? a.Name} {a.Group?.DisplayName ?? a.Groups.Single().Name} {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.IsActive} {a.Query}").ToArray();

    private static Activity[] Import(ExchangeCalendarTimeline timeline, int day) =>
        ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), new DateTime(2025, 3, day), new DateTime(2025, 3, day + 1), Get<Office365CalendarService>(), p => p, TimeSpan.Zero);

    private static readonly string[] Merged =
    {
        "Exch/UserGroup UserGroup 12 08:00-12 12:00 True /kindclub=K",
        "Exch/UserGroup UserGroup 12 08:00-12 12:00 True U/ampm=AM/user=",
        "Exch/UserGroup UserGroup 12 13:00-12 17:00 True /kindclub=K/ampm=PM/user=",
        "Exch/UserGroup UserGroup 12 14:00-12 15:00 True R|.*/ampm=PM/user=",
    };

    private static readonly string[] MorningWithoutAbsence = { "Exch/UserGroup UserGroup 13 09:00-13 10:00 True U/ampm=AM/user=" };

    /// <summary>
    /// Removing the user value and "/matched=True" keeps the entries independent of who is signed
    /// in. Sorting with the ordinal comparer keeps their order fixed.
    /// </summary>
    private static string[] Entries(IEnumerable<Activity> activities) =>
        Show(activities).Select(s => Regex.Replace(s, "/user=[^/]*/matched=True", "/user=")).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void LoadedPartRegistersEachPieceUnderItsName()
    {
        var registry = Parts.Host.Registry;
        var timeline = Assert.IsType<ExchangeCalendarTimeline>(registry.Create(Type, null));
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
        Assert.Same(timeline.TimelineType, registry.TimelineTypes[Type]);
        Assert.True(registry.SourceTypes.ContainsKey(ExchangeCalendarLoaderPluginConstants.SourceTypeName));
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void SilentSignInFillsCredentialsFromStoredCache()
    {
        SignIn(Timeline());
        var credentials = Get<Office365Credentials>();
        Assert.Equal("graph-token-001", credentials.GetToken(null).Result);
        // Email and expiry are private, so they are read through reflection.
        var internals = typeof(Office365Credentials).GetProperties(BindingFlags.NonPublic | BindingFlags.Instance).ToDictionary(p => p.Name, p => p.GetValue(credentials));
        Assert.Equal("ann@contoso.test", internals["Email"]);
        Assert.True((DateTimeOffset)internals["ValidUntilUtc"] > DateTimeOffset.UtcNow.AddMinutes(50));
        Assert.Equal("u1/ann@contoso.test", Get<Office365Authentication>().GetUserGUIDAndMail());
    }

    [Fact]
    public void ExpiredCredentialsLoadedFromTimelineAnswerTokenFromStoredCache()
    {
        var credentials = Get<Office365Credentials>();
        credentials.SetGlobalCredentialsFromTimelineOptions(Timeline());
        Assert.Equal("graph-token-001", credentials.GetToken(null).Result);
    }

    [Fact]
    public void ImporterTurnsSelectedCalendarsItemsIntoDayActivities()
    {
        Assert.Equal(new[]
        {
            "Late review Work 11 00:00-11 01:00 True ",
            "Holiday Work 11 00:00-12 00:00 False ",
            "Dentist (Clinic) [Health, Private] Home 11 15:00-11 16:00 True ",
        }, Show(Import(SignIn(Timeline("cal-work", "cal-home")), 11)));
        Assert.Equal(new[] { "Standup (Room 1) [Team] None 10 08:00-10 08:30 True ", "Late review None 10 22:30-11 00:00 True " }, Show(Import(Timeline(), 10)));
    }

    [Fact]
    public void ImporterWithoutCredentialsThrows()
    {
        var timeline = (ExchangeCalendarTimeline)Parts.Host.Registry.Create(Type, null);
        // A timeline with no token cache fails with a plain Exception and this exact message.
        Assert.Equal("No credentials available", Assert.Throws<Exception>(() => Import(timeline, 10)).Message);
    }

    [Fact]
    public void WizardOnSavedTimelineSignsInAndListsCalendarsPreselectingSavedOnes()
    {
        var wizard = (AddExchangeCalendarSourceTimelineViewModel)Parts.Host.Registry.AddTimelineViewModelFactories[Type]();
        // The wizard loads its calendars in a private method, so the test calls it through
        // reflection and waits. Only cal-home was saved, so only Home is checked.
        wizard.State = new TimelineEditorWizardState { EditedTimeline = SignIn(Timeline("cal-home")) };
        ((Task)wizard.GetType().GetMethod("GetExchangeConnectorCalendars", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, null)).Wait();
        Assert.Equal(new[] { "Work FF3366CC False", "Home FFCC3300 True", "Absence FF00AA00 False" }, wizard.CalendarList.Select(c => $"{c.Name} {c.CalendarColor.ToArgb():X8} {c.IsChecked}"));
    }

    private static (Activity[] Activities, Exception Error) DayView(ExchangeCalendarTimeline timeline, int day)
    {
        var done = new TaskCompletionSource<(Activity[], Exception)>();
        // The result for the timeline may be null when an error is passed, hence ?.; the loader
        // gets 20 seconds to call back.
        Parts.Host.Registry.DayViewLoaders[Type].BeginLoad(new() { [timeline] = 0L }, new DateTime(2025, 3, day), new DateTime(2025, 3, day + 1), (r, e) => done.TrySetResult((r[timeline]?.Activities, e)));
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)));
        return done.Task.Result;
    }

    [Fact]
    public void DayViewAnswersMergedEntriesOfCalendarEvents()
    {
        var timeline = SignIn(Timeline());
        // Day 12 gives four merged entries. Day 13 gives only the morning entry, because there is
        // no absence that day.
        Assert.Equal(Merged, Entries(DayView(timeline, 12).Activities));
        Assert.Equal(MorningWithoutAbsence, Entries(DayView(timeline, 13).Activities));
    }

    [Fact]
    public void DayViewOfAQueryWithoutMarkersAnswersNothingAndOfABrokenQueryItsError()
    {
        var timeline = Timeline();
        // A query without markers gives an empty list and no error.
        timeline.Query = "null";
        var (activities, error) = DayView(timeline, 12);
        Assert.Null(error);
        Assert.Empty(activities);

        // A query cut short ends the load with ArgumentOutOfRangeException as the error and no
        // activities.
        timeline.Query = "U/ampm=AM";
        (activities, error) = DayView(timeline, 12);
        Assert.IsType<ArgumentOutOfRangeException>(error);
        Assert.Null(activities);
    }

    [Fact]
    public void FetcherAnswersMergedEntriesOverDateRange()
    {
        var timeline = SignIn(Timeline());
        // The fetcher takes yyyyMMdd integers. 20250311 to 20250312 must give the same entries as
        // the day view of the 12th.
        Assert.Equal(Merged, Entries(Parts.Host.Registry.ActivityFetchers[Type].Enumerate(timeline, 20250311, 20250312, Query, DefaultNodeBehavior.Collapsed)));
        Assert.Equal(MorningWithoutAbsence, Entries(Parts.Host.Registry.ActivityFetchers[Type].Enumerate(timeline, 20250313, 20250313, Query, DefaultNodeBehavior.Collapsed)));
    }

    [Fact]
    public void NobodySignedInSwitchesAutomaticLoginOnAndAnswersNothing()
    {
        var settings = Parts.Host.Settings;
        // With no one signed in, the fetcher built with empty credentials returns nothing. It also
        // turns automatic login on and saves that to AppSettings.json.
        settings.ExternalModules.SSO.AutomaticAppLoginEnabled = false;
        var fetcher = ActivatorUtilities.CreateInstance<ExchangeCalendarActivityFetcher>(Parts.Host.Services, new Office365Credentials());
        Assert.Empty(fetcher.Enumerate(Timeline(), 20250312, 20250312, Query, DefaultNodeBehavior.Collapsed));
        Assert.True(settings.ExternalModules.SSO.AutomaticAppLoginEnabled);
        Assert.Contains("\"AutomaticAppLoginEnabled\": true", File.ReadAllText(Path.Combine(Parts.DataDir, "AppSettings.json")));
    }
}
