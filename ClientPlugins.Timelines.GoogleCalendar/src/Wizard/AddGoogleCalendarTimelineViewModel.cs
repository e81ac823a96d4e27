/*
 * Drives a single wizard page that creates a new Google Calendar timeline or edits an existing
 * one. For a new timeline, the Authorize command gets an OAuth credential under a freshly
 * generated key and then loads the calendar list. For an edited timeline, the list is loaded when
 * the view loads, using the timeline's own key, and its saved calendars are pre-checked. When the
 * wizard advances, TryApply builds or reuses the timeline on the UI dispatcher, sets its title, a
 * ten-minute update interval and the checked calendar ids, and then adds or updates it in the
 * shared wizard state.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        public DelegateCommand AuthorizeCommand { get; private set; }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Wizard_AddGoogle_CreateTimeline"];
            Title = Translation.Current["Wizard_AddGoogle_CreateTimeline"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            // Whether this command can run is decided in OnViewLoaded, where it is enabled only
            // for new timelines.
            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return connectionStatusVisible;
            }
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionSuccessful is computed rather than stored, so it is re-raised here to
                // make bindings read it again whenever the status panel toggles.
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        public Exception Error
        {
            get
            {
                return error;
            }
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged("Error");

                // Runs on every change of value, including the reset to null at the start of
                // Authorize; assigning the same exception again shows nothing because of the
                // equality check above.
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get
            {
                return calendarList;
            }
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public bool CalendarListVisible
        {
            get
            {
                return calendarListVisible;
            }
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get
            {
                return connectionErrorHelpTopic;
            }
            set
            {
                if (connectionErrorHelpTopic == value) return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        /// <summary>
        /// True when an existing timeline is being edited or authorization produced a credential,
        /// and no error is currently set.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;
        private bool connectionStatusVisible;
        private string title;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per view model and passed to GetCredentialsAsync, GetCalendarList and
        /// timelineFactory.Create, so a new timeline carries the key its credential was requested
        /// under.
        /// </summary>
        private readonly string TimelineKey = Guid.NewGuid().ToString();
        private UserCredential credential;
        /// <summary>
        /// Non-null only while GetCredentialsAsync is pending; OnCancel uses this to decide whether
        /// there is anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationSource;

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ?
                    Translation.Current["Wizard_AddGoogle_CalendarTimeline"] : State.EditedTimeline.DisplayName;

                try
                {
                    // The method is async void, so failures must be caught here and routed to
                    // Error.
                    await LoadCalendarList();
                }
                catch (Exception exception)
                {
                    Error = exception;
                }
            }
            // Editing reuses the stored timeline's key, so authorizing again is offered only for
            // new timelines.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void Authorize()
        {
            Error = null;
            ShowCancelButton = true;
            IsRefreshing = true;
            try
            {
                cancellationSource = new CancellationTokenSource();
                
                // A cancel ends here with OperationCanceledException, which the empty handler
                // swallows, so no error is shown and credential keeps its previous value.
                await GetCredentialsAsync(cancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                credential = null;
                Error = exception;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so a later OnCancel does not act on a finished request.
                cancellationSource = null;
            }

            try
            {
                // After a failed authorization, credential was set to null above, so the list is
                // not loaded.
                if (credential != null)
                    await LoadCalendarList();
            }
            catch (Exception exception)
            {
                Error = exception;
            }

            // Raised explicitly because credential changes without notification, and the
            // ConnectionStatusVisible setter raises this only when its value actually changes.
            OnPropertyChanged("ConnectionSuccessful");
            ConnectionStatusVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage() =>
            await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(TryApply));

        private async Task<bool> GetCredentialsAsync(CancellationToken cancellationToken) =>
            (credential = await googleCalendarService.GetCredentialsAsync(TimelineKey, cancellationToken)) != null;

        private async Task LoadCalendarList()
        {
            CalendarList = State.EditedTimeline != null
                        ? await googleCalendarService.GetCalendarList(((GoogleCalendarTimeline)State.EditedTimeline).TimelineKey)
                        : await googleCalendarService.GetCalendarList(TimelineKey);

            // Pre-checks the calendars already chosen for the edited timeline, matched by id.
            if (State.EditedTimeline != null && ((GoogleCalendarTimeline)State.EditedTimeline).CalendarsToShow != null)
                this.CalendarList.Each(it =>
                {
                    if (((GoogleCalendarTimeline)State.EditedTimeline).CalendarsToShow.Contains(it.Id))
                        it.IsChecked = true;
                });

            CalendarListVisible = true;
        }

        private bool TryApply()
        {
            // Hidden before validation and shown again only when no calendar is selected.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // With no credential, the wizard stays on this page without showing an error.
                if (credential == null)
                    return false;

                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, TimelineKey);
                timeline.SourceAddress = "";
                timeline.TimelineKey = TimelineKey;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Wizard_AddGoogle_DefaultTimelineTitle"];
            timeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // A list that was never loaded counts as empty. For example, with three calendars of
            // which two are checked, CalendarsToShow gets those two ids.
            var calendarsToShow = CalendarList?.Where(it => it.IsChecked).ToArray() ?? new GoogleCalendarListItem[0];
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException(Translation.Current["Wizard_AddGoogle_NoCalendarsSelectedError"]);
                ConnectionStatusVisible = true;
                return false;
            }
            else
            {
                timeline.CalendarsToShow = calendarsToShow.Select(it => it.Id).ToArray();
            }

            // New timelines are added to the state, and edited ones are updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No following page exists, since IsLastPage is true.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while authorization is pending: it cancels the token, which ends the await
            // in Authorize, and then requests a close with Cancel. At other times it does nothing.
            if (cancellationSource != null)
            {
                cancellationSource.Cancel();
                cancellationSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
