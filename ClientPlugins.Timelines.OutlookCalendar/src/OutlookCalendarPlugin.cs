/*
 * Registers everything the Outlook calendar timeline needs with the host registries, and does all
 * of it in the constructor. The timeline type, the timeline and entity factories, the source type,
 * the activity fetcher, the day view loader and the wizard view model factory are all keyed on the
 * same type name. Dependency injection supplies the loader, the fetcher and the view model
 * factory.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Text;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarPlugin
	{
		private const string NamePropertyName = "ManicTime.Plugin.OutlookCalendar.Name";
		
		/// <summary>
		/// The source type and the timeline type share one string, so the lookups keyed on
		/// TimelineTypeName also match this source type.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";

		public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader, Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
			OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
		{
			// The display name comes from a lambda, so the translation is looked up each time it
			// is asked for. Multiple instances let several Outlook calendar timelines exist at
			// once.
			var timeline = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NamePropertyName))
				.WithAllowMultipleInstances(true);
			// Each call builds a new timeline that shares the registered type and takes its
			// display name from that type's default.
			timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
				new OutlookCalendarTimeline(timeline, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimeline(timeline);
			timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NamePropertyName), false)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
			// A factory is registered rather than an instance, so the registry can create wizard
			// view models when it needs them.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
		}
	}
}
