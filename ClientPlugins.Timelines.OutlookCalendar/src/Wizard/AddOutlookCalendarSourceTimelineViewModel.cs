/*
 * Wizard page that lets the user pick Outlook calendar folders, a display name, an update interval
 * in seconds and whether categories are used, then creates or updates an Outlook calendar timeline
 * in the shared wizard state. On view load it reads all calendar folders from the importer,
 * pre-checks a lone folder or the folders of the timeline being edited, and copies that timeline's
 * settings into the bound properties. When the wizard asks to move on, the check runs on the UI
 * dispatcher: it repairs a non-numeric interval, writes the settings onto a new or existing
 * timeline, does a test import of today's events, and only then adds or updates the timeline in
 * the state. It is the last page of the wizard.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static Finkit.ManicTime.Shared.DayStartShifting.DayStartShiftAppSettingsExtensions;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    [SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable",
        Justification = "This class does not own any disposable fields; it only uses those injected through constructor and these should not be disposed.")]
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Creates the timeline object only when no existing timeline is being edited.
        /// </summary>
        private readonly ITimelineFactory timelineFactory;
        /// <summary>
        /// Supplies the group and activity factories passed to the test import.
        /// </summary>
        private readonly ITimelineEntityFactory timelineEntityFactory;
        /// <summary>
        /// Read only for the day start shift used by the test import.
        /// </summary>
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Interval in seconds kept as text for binding; it becomes a TimeSpan only in
        /// SetConfiguration.
        /// </summary>
        private string updateInterval;
        private string title;
        /// <summary>
        /// One item per Outlook calendar folder; its IsChecked flag marks the user's selection.
        /// </summary>
        private List<OutlookCalendarModelItem> outlookCalendars;
        /// <summary>
        /// Set to true only after CanMoveToNextPage fails, so the view can show the connection
        /// status.
        /// </summary>
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                // Like the other setters, it raises no change notification when the value is
                // unchanged.
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value)
                {
                    return;
                }

                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// The OutlookCalendars setter does not notify this property, so OnViewLoaded raises it by
        /// hand; a null list gives false.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars?.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                {
                    return;
                }

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];
            // Default of 60 seconds, also used whenever the typed value is empty or not an
            // integer.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If the folders cannot be read, the error is shown and the wizard is cancelled;
                // the return keeps the code below from using a null list.
                OutlookCalendars = OutlookCalendarImporter
                    .GetAllCalendarFolders()
                    .Select(c => new OutlookCalendarModelItem { OutlookCalendarFolder = c })
                    .ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);

                OnCloseRequested(MessageButtons.Cancel);

                return;
            }

            // A single folder is checked automatically, so the user does not have to pick it.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // When editing, folders whose Id matches a calendar stored on the timeline are
            // checked; stored calendars with no matching folder are not listed.
            if (State.EditedTimeline != null)
            {
                OutlookCalendars
                    .Where(c =>
                        ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                            .Any(cc => cc.OutlookCalendarId == c.OutlookCalendarFolder.Id))
                    .Each(c => c.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Outlook Calendar"]
                    : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 90 seconds gives the text "90".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs on a worker thread, but the whole check is marshalled back to the UI
            // dispatcher, so the bound properties are read and set on the UI thread.
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Text such as "abc", "1.5" or a value past int range is replaced with "60",
                    // so int.Parse in SetConfiguration gets a valid integer.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "60";
                    }

                    if (SetConfiguration())
                    {
                        return true;
                    }

                    ConnectionStatusVisible = true;

                    return false;
                });
            });
        }

        /// <summary>
        /// Returns false with no Error when no calendar is checked, false with Error set when any
        /// step throws, and true once the timeline is stored in the state.
        /// </summary>
        private bool SetConfiguration()
        {
            try
            {
                // Each checked folder becomes a calendar entry that keeps the color it already had
                // on the edited timeline.
                var selectedCalendars = OutlookCalendars
                    .Where(c => c.IsChecked)
                    .Select(c => new OutlookCalendar 
                    {
                        Name = c.OutlookCalendarFolder.Name, 
                        OutlookCalendarId = c.OutlookCalendarFolder.Id,
                        Color = GetOutlookCalendarColor(c.OutlookCalendarFolder.Id),
                    })
                    .ToList();
                
                if (selectedCalendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline is created through the factory and tagged with the plugin's
                    // source type.
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, nameof(OutlookCalendar));
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook Calendar"];
                timeline.UpdateInterval = TimeSpan.FromSeconds(
                    string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.OutlookCalendars = selectedCalendars;
                timeline.SourceAddress = "";
                timeline.UseCategories = UseCategories;

                // Test import of events from today's midnight to tomorrow's midnight, shifted by
                // the user's day start shift; its result is discarded, so it only proves the
                // calendars can be read, and any exception ends in the catch below.
                OutlookCalendarImporter.GetEvents(
                    selectedCalendars,
                    UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    (TimeSpan)globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

                // The state is changed only after the import returns; for an edited timeline, its
                // properties have already been overwritten above.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// SingleOrDefault throws if two stored calendars share one id; SetConfiguration's catch
        /// turns that into Error.
        /// </summary>
        private int GetOutlookCalendarColor(string outlookCalendarId)
        {
            if (State.EditedTimeline != null)
            {
                OutlookCalendar existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .SingleOrDefault(c => c.OutlookCalendarId == outlookCalendarId);

                if (existingOutlookCalendar != null)
                {
                    return existingOutlookCalendar.Color;
                }
            }

            // Calendars not yet on the timeline get a fixed default RGB color.
            return ColorHelper.RgbValuesToColor(53, 153, 51);
        }

        /// <summary>
        /// There is no further page, so finishing here completes the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
