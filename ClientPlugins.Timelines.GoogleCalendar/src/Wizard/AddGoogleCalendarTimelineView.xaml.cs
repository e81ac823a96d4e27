/*
 * Code-behind for a view control whose constructor only loads the content defined in its markup;
 * it holds no state or logic of its own.
 */
using Finkit.ManicTime.Client.Main.Views;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using ManicTime.GoogleCalendar;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // Without this call the controls declared in the markup are never created, and the
            // view stays empty.
            InitializeComponent();
        }
    }
}
