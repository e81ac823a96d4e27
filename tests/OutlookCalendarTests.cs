using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    private const string Name = OutlookCalendarPlugin.TimelineTypeName;

    private static OutlookCalendarTimeline NewTimeline() => (OutlookCalendarTimeline)Parts.Host.Registry.Create(Name, "key");

    [Fact]
    public void PartRegistersItsTimelineSourceFetcherLoaderAndWizardUnderItsNames()
    {
        var registry = Parts.Host.Registry;
        var timeline = NewTimeline();

        // The registered timeline type and the created timeline's type must be the same instance.
        Assert.Same(registry.TimelineTypes[Name], timeline.TimelineType);
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
        Assert.True(registry.SourceTypes.ContainsKey(OutlookCalendarPlugin.SourceTypeName));
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[Name]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[Name]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[Name]());
    }

    [Fact]
    public void TimelineSettingsReadBackWhatWasSetAlsoAfterRestore()
    {
        var timeline = NewTimeline();
        // UseCategories starts true, so setting it false shows both the setter and the round trip.
        Assert.True(timeline.UseCategories);
        timeline.OutlookCalendars = new List<OutlookCalendar> { new() { Name = "Work", OutlookCalendarId = "id1", Color = 5 } };
        timeline.UseCategories = false;

        // Restore rebuilds the timeline from its own JSON, so every setting has to survive
        // serialization.
        var restored = (OutlookCalendarTimeline)Parts.Host.Registry.Restore(Name, JsonConvert.SerializeObject(timeline));

        foreach (var t in new[] { timeline, restored })
        {
            Assert.False(t.UseCategories);
            var calendar = Assert.Single(t.OutlookCalendars);
            Assert.Equal(("Work", "id1", 5), (calendar.Name, calendar.OutlookCalendarId, calendar.Color));
        }
    }

    [Fact]
    public void DayViewLoaderReportsTheMissingOutlook()
    {
        var timeline = NewTimeline();
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();

        // The callback completes the task, so the test can block on it below. The loader must call
        // back even when it fails, or Result never returns.
        Parts.Host.Registry.DayViewLoaders[Name].BeginLoad(new Dictionary<Timeline, object> { [timeline] = 0L },
            new DateTime(2026, 12, 1), new DateTime(2026, 12, 2), (result, error) => done.TrySetResult((result, error)));

        var (results, loadError) = done.Task.Result;
        // Without Outlook, the error goes to the callback instead of being thrown. The timeline
        // still has an entry, with a null result.
        Assert.IsType<ArgumentNullException>(loadError);
        Assert.Null(results[timeline]);
    }

    [Fact]
    public void OpeningTheWizardShowsTheErrorAndRequestsClose()
    {
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)Parts.Host.Registry.AddTimelineViewModelFactories[Name]();
        // State is set, and CloseRequested is subscribed, before OnViewLoaded so that the close it
        // raises is seen.
        wizard.State = new TimelineEditorWizardState();
        MessageButtons? closed = null;
        wizard.CloseRequested += b => closed = b;
        var log = Parts.Log(() => wizard.OnViewLoaded(false));

        // A failed load closes with Cancel, logs the InvalidOperationException and never fills the
        // calendar list.
        Assert.Equal(MessageButtons.Cancel, closed);
        Assert.Contains(nameof(InvalidOperationException), log);
        Assert.Null(wizard.OutlookCalendars);
    }

    [Fact]
    public void CategoryColoursMapZeroToTwentyFiveOnly()
    {
        // Range(0, 26) covers 0 to 25, each of which must give a distinct colour. 26 is already
        // out of range.
        var colours = Enumerable.Range(0, 26).Select(OutlookGroups.MapOutlookColorToColor).ToList();

        Assert.Equal(ColorHelper.RgbValuesToColor(255, 160, 160), colours[0]);
        Assert.Equal(ColorHelper.RgbValuesToColor(128, 128, 96), colours[25]);
        Assert.Equal(26, colours.Distinct().Count());
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GetGroupTakesTheFirstCategoryElseTheDefaultGroup()
    {
        var groups = new OutlookGroups();
        var blue = new Group { DisplayName = "Blue" };
        groups.Add(blue);
        // With no default group set, even a matching name throws. Assert.Throws needs the exact
        // type Exception.
        Assert.Throws<Exception>(() => groups.GetGroup("Blue"));

        var first = new Group();
        var fallback = new Group();
        // Setting a second default replaces the first and removes it from the collection.
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(fallback);

        Assert.DoesNotContain(first, groups);
        // Only the first semicolon-separated category counts, trimmed: " Blue ; Red" gives Blue,
        // while "Red; Blue" gives Red, which has no group.
        Assert.Same(blue, groups.GetGroup(" Blue ; Red"));
        Assert.Same(fallback, groups.GetGroup("Red; Blue"));
        Assert.Same(fallback, groups.GetGroup(""));
        Assert.Same(fallback, groups.GetGroup(null));
    }
}
