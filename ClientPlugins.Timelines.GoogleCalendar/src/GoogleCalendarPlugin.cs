/*
 * Registers the Google calendar timeline with the host as soon as the plugin is constructed. It
 * registers a timeline type that allows several instances, a factory for timeline objects, an
 * entity factory, and a source type with a help topic. It also registers the fetcher, day view
 * loader and add-timeline view model factory supplied by dependency injection. Each registration
 * is keyed by the same type name, which is how the host links these pieces together.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Text;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Both constants hold the same string, so the source type and the timeline pieces share one
    /// key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is looked up through the translator each time the delegate runs, not
        // once at registration.
        var timeline = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
                       .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new GoogleCalendarTimeline(timeline, "Google calendar", "Google calendar", t => t.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimeline(timeline);
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), false)
                                              .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}
