/*
 * Configures a calendar-source timeline in a wizard: it authenticates against Office 365, lists
 * the account's calendars and writes the chosen settings and token data into a new or edited
 * timeline. When an existing timeline is edited, OnViewLoaded copies its title, interval and
 * stored token into the shared credentials, then runs TestConnection, which refreshes the token
 * and fills CalendarList with earlier selections pre-checked. CanMoveToNextPage runs
 * ValidateAndSave on the UI dispatcher, and SaveTimeline then adds or updates the timeline in the
 * wizard state. TestConnection and OnCancel share cancellationTokenSource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly Office365Authentication authentication;
	private readonly Office365Credentials credentials;
	private readonly Office365CalendarService office365CalenderService;

	/// <summary>
	/// Set to true only when an existing timeline is edited, and its negation is passed to
	/// RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
	/// </summary>
	private bool generatedCodeChallengeAndState;

	/// Command for testing connection
	private DelegateCommand testConnectionCommand;

	/// <summary>
	/// Command for testing connection
	/// </summary>
	public DelegateCommand TestConnectionCommand
	{
		get => testConnectionCommand;
		set => testConnectionCommand = value;
	}

	/// <summary>
	/// Kept as text for binding. ValidateAndSave replaces blank or non-integer text with "3600",
	/// and SaveTimeline turns the text into seconds, so "900" gives a 15-minute interval.
	/// </summary>
	private string updateInterval;

	/// <summary>
	/// Calendar polling interval, stored in seconds
	/// </summary>
	public string UpdateInterval
	{
		get => updateInterval;
		set
		{
			if (updateInterval == value)
				return;
			updateInterval = value;
			OnPropertyChanged( nameof(UpdateInterval) );
		}
	}

	private string title;

	/// <summary>
	/// Timeline title
	/// </summary>
	public string Title
	{
		get => title;
		set
		{
			if (title == value)
				return;
			title = value;
			OnPropertyChanged( nameof(Title) );
		}
	}

	private bool connectionStatusVisible;

	/// <summary>
	/// View element, showing whether connection is working or not
	/// </summary>
	public bool ConnectionStatusVisible
	{
		get => connectionStatusVisible;
		set
		{
			if (connectionStatusVisible == value)
				return;
			connectionStatusVisible = value;
			OnPropertyChanged( nameof(ConnectionStatusVisible) );
		}
	}

	private bool isAuthSuccess;

	/// <summary>
	/// Authentication was succesfull
	/// </summary>
	public bool IsAuthSuccess
	{
		get => isAuthSuccess;
		set
		{
			if (isAuthSuccess == value)
				return;
			isAuthSuccess = value;
			OnPropertyChanged( nameof(IsAuthSuccess) );
		}
	}

	private Exception error;

	/// <summary>
	/// The exception hit while trying to auth Exchange account
	/// </summary>
	public Exception Error
	{
		get => error;
		set
		{
			if (Equals( error, value ))
				return;
			error = value;
			OnPropertyChanged( nameof(Error) );
		}
	}

	private bool noCalendarsSelectedMessageVisible;

	/// <summary>
	/// Shows warning quad that no calendar was chosen.
	/// </summary>
	public bool NoCalendarsSelectedMessageVisible
	{
		get => noCalendarsSelectedMessageVisible;
		set
		{
			if (noCalendarsSelectedMessageVisible == value)
				return;
			noCalendarsSelectedMessageVisible = value;
			OnPropertyChanged( nameof(NoCalendarsSelectedMessageVisible) );
		}
	}

	private string connectionErrorHelpTopic;

	public string ConnectionErrorHelpTopic
	{
		get => connectionErrorHelpTopic;
		set
		{
			if (connectionErrorHelpTopic == value)
				return;
			connectionErrorHelpTopic = value;
			OnPropertyChanged( nameof(ConnectionErrorHelpTopic) );
		}
	}

	private bool calendarListVisible;

	public bool CalendarListVisible
	{
		get => calendarListVisible;
		set
		{
			if (calendarListVisible == value)
				return;
			calendarListVisible = value;
			OnPropertyChanged( nameof(CalendarListVisible) );
		}
	}

	private Office365CalendarViewModelItem[] calendarList;

	public Office365CalendarViewModelItem[] CalendarList
	{
		get => calendarList;
		set
		{
			if (calendarList == value)
				return;
			calendarList = value;
			OnPropertyChanged( nameof(CalendarList) );
		}
	}
	public AddExchangeCalendarSourceTimelineViewModel( ITimelineFactory timelineFactory, Office365Credentials credentials,
		Office365Authentication authentication, Office365CalendarService office365CalenderService )
	{
		this.timelineFactory = timelineFactory;
		this.credentials = credentials;
		this.authentication = authentication;
		this.office365CalenderService = office365CalenderService;
		// Name and Title start with the same translated text, and OnViewLoaded overwrites Title
		// when a timeline is being edited.
		Name = Translation.Current["ExchangeCalenderTimelineNameGroup"];
		Title = Translation.Current["ExchangeCalenderTimelineNameGroup"];
		UpdateInterval = "3600";
		HelpTopic = WebTopics.HelpAddExchangeTimeline;
		IsAuthSuccess = false;
		TestConnectionCommand = new DelegateCommand( TestConnection )
		{
			CanExecute = true
		};
		ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
	}

	public override void OnViewLoaded( bool isReloaded )
	{
		base.OnViewLoaded( isReloaded );
		if (State.EditedTimeline != null)
		{
			Title = string.IsNullOrEmpty( State.EditedTimeline.DisplayName ) ? Translation.Current[ "ExchangeCalendarConfiguration" ] : State.EditedTimeline.DisplayName;
			// The invariant culture gives "3600" for an hour on every locale. A fractional value
			// such as 90.5 seconds becomes "90.5", which int.TryParse rejects at save, so it is
			// reset to 3600.
			UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString( System.Globalization.CultureInfo.InvariantCulture );
			// The edited timeline must be an ExchangeCalendarTimeline, because this cast throws
			// for any other type and runs outside any try block.
			ExchangeCalendarTimeline timeline = ( ExchangeCalendarTimeline )State.EditedTimeline;
			if (timeline.AccessToken != null)
			{
				// Global credentials are replaced only when a token is stored, and otherwise keep
				// whatever they already hold.
				credentials.SetGlobalCredentialsFromTimelineOptions( timeline );
			}
			generatedCodeChallengeAndState = true;

			// Checks to see if credentials are valid and if calendars can be queried so user
			// can choose which they wish to index.
			TestConnection();
			// TestConnection is async void and runs synchronously only up to its first await, so
			// the command is disabled while that call is still pending. Only ConnectionStatus, on
			// failure, enables it again.
			TestConnectionCommand.CanExecute = false;
		}
	}
	/// <summary>
	/// Exceptions are caught here because an async void caller cannot observe them. After
	/// ConfigureAwait(false) the rest runs off the UI thread, so the catch block marshals
	/// ConnectionStatus back through the dispatcher.
	/// </summary>
	private async void TestConnection()
	{
		Error = null;
		ConnectionStatusVisible = false;
		NoCalendarsSelectedMessageVisible = false;
		try
		{
			try
			{
				IsRefreshing = true;
				ShowCancelButton = true;
				// A fresh source is made for each run so that OnCancel can take and cancel the one
				// currently in flight.
				cancellationTokenSource = new CancellationTokenSource();
				// Error handling for things like no internet connection
				await authentication.RefreshTokenSilentlyAsync( generatedCodeChallengeAndState == false, cancellationTokenSource.Token ).ConfigureAwait( false );
				// If existing calendars are not queried when opening this setting the previous selections will be overwritten on save
				await GetExchangeConnectorCalendars().ConfigureAwait( false );
				// Reached only when both the token refresh and the calendar query finish without
				// throwing.
				IsAuthSuccess = true;
			}
			catch (Exception e)
			{
				Error = e;
				ConnectionStatusVisible = true;
				IsAuthSuccess = false;
				ApplicationLog.WriteError( e );
				CalendarListVisible = false;
				Application.Current.Dispatcher.Invoke( ConnectionStatus );
			}
		}
		finally
		{
			ShowCancelButton = false;
			IsRefreshing = false;
			// Clearing the field means a later OnCancel finds nothing, does not cancel and does
			// not close the window.
			cancellationTokenSource = null;
		}
	}

	private async Task GetExchangeConnectorCalendars()
	{
		// For a new timeline EditedTimeline is null, and the cast yields null, so no pre-selection
		// happens.
		ExchangeCalendarTimeline timeline = ( ExchangeCalendarTimeline )State.EditedTimeline;
		CalendarList = await office365CalenderService.GetCalendarViewModelItems();
		if (timeline != null && timeline.SelectedCalendars != null)
		{
			// Pre-selects calendars which were chosen when timeline was originally created.
			CalendarList.Each( _ =>
			{
				if (timeline.SelectedCalendars.Contains( _.Id ))
				{
					_.IsChecked = true;
				}
			} );
		}
		CalendarListVisible = true;
	}
	public override Task<bool> CanMoveToNextPage()
	{
		// The pool thread blocks until the UI thread has run ValidateAndSave, so the result
		// reflects the dialog and the wizard state on that thread.
		return Task.Run( SaveOnMainThread );
	}

	/// <summary>
	/// An existing timeline keeps its color, and a new one gets the fixed RGB value (20, 0, 220).
	/// </summary>
	private int GetColor()
	{
		if (State.EditedTimeline != null)
		{
			return (( ExchangeCalendarTimeline )State.EditedTimeline).Color;
		}
		return ColorHelper.RgbValuesToColor( 20, 0, 220 );
	}
	private bool SaveTimeline()
	{
		try
		{
			ExchangeCalendarTimeline timeline;
			if (State.EditedTimeline == null)
			{
				// The same type-name constant is passed for both factory arguments.
				timeline = ( ExchangeCalendarTimeline )timelineFactory.Create( ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName );
				timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
			}
			else
			{
				timeline = ( ExchangeCalendarTimeline )State.EditedTimeline;
			}
			timeline.DisplayName = string.IsNullOrEmpty( Title ) ? Translation.Current[ "ExchangeConnectorTimelineName" ] : Title;
			timeline.UpdateInterval = TimeSpan.FromSeconds( string.IsNullOrEmpty( UpdateInterval ) ? 3600 : int.Parse( UpdateInterval ) );
			timeline.Color = GetColor();
			// Entries under both keys are removed if present before the token fields below are
			// written.
			timeline.Properties.TryRemove( "credentials", out _ );
			timeline.Properties.TryRemove( "Credential", out _ );
			timeline.AccessToken = credentials.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601( credentials.ValidUntilUtc );
			timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
			if (credentials.SerializedTokenCache != null)
			{
				// Each element of the serialized cache is widened to int for storage on the
				// timeline.
				timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select( _ => ( int )_ ).ToArray();
			}
			timeline.SourceAddress = "";
			// A null CalendarList, which happens when no connection ever succeeded, becomes an
			// empty array and so takes the no-calendar branch.
			var calendars = CalendarList?.Where( _ => _.IsChecked ).ToArray() ?? new Office365CalendarViewModelItem[0];
			if (!calendars.Any())
			{
				ViewHelper.ShowMessage( Application.Current.MainWindow, Translation.Current[ "NoCalendarsSelected" ],
					Translation.Current[ "NoTimelinesSelected" ], MessageButtons.Ok );
				NoCalendarsSelectedMessageVisible = true;
				// Returning here skips AddTimeline and UpdateTimeline, but the fields already
				// assigned above remain set on an edited timeline.
				return false;
			}
			NoCalendarsSelectedMessageVisible = false;
			timeline.SelectedCalendars = calendars.Select( _ => _.Id ).ToArray();
			if (State.EditedTimeline == null)
			{
				State.AddTimeline( timeline );
			}
			else
			{
				State.UpdateTimeline( timeline );
			}
			return true;
		}
		catch (System.Exception e)
		{
			// Any exception thrown while building or storing the timeline marks authentication as
			// failed and exposes the error, and the page then stays open.
			IsAuthSuccess = false;
			Error = e;
			return false;
		}
	}

	/// <summary>
	/// The wizard has a single page, so there is no next page and IsLastPage is always true.
	/// </summary>
	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		return null;
	}

	public override bool IsLastPage
	{
		get
		{
			return true;
		}
	}
	CancellationTokenSource cancellationTokenSource;

	protected override void OnCancel()
	{
		// Exchange takes the source atomically, so cancel and dispose happen once. The window
		// closes only if a connection test was running, and otherwise the call does nothing.
		var source = Interlocked.Exchange( ref cancellationTokenSource, null );
		if (source != null)
		{
			source.Cancel();
			source.Dispose();
			base.OnCloseRequested( MessageButtons.Cancel );
		}
	}
	/// <summary>
	/// Returns bool only so that it fits Func&lt;bool&gt; for Dispatcher.Invoke, and the value is
	/// ignored.
	/// </summary>
	private bool ConnectionStatus()
	{
		TestConnectionCommand.CanExecute = true;
		return true;
	}

	private bool SaveOnMainThread()
	{
		return Application.Current.Dispatcher.Invoke( ValidateAndSave );
	}

	private bool ValidateAndSave()
	{
		if (string.IsNullOrEmpty( UpdateInterval ) || !int.TryParse( UpdateInterval, out int interval ))
		{
			UpdateInterval = "3600";
		}
		if (SaveTimeline())
		{
			return true;
		}
		// The connection-status view is shown for any save failure except the no-calendar case,
		// which already shows its own message.
		ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
		return false;
	}
}
