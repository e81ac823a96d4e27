/*
 * Constants used when signing in to Microsoft Graph: the application client id, the permission
 * scopes requested and the reply address.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public static string[] GraphScopes = new[] { "User.Read", "Calendars.Read", "profile", "offline_access" };
        public const string ReplyUri = "http://localhost";
    }
}
