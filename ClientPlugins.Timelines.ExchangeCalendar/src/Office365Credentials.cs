/*
 * Holds an Office 365 access token with its expiry, account name and serialized token cache,
 * filled either from an authentication result or from the stored fields of an
 * ExchangeCalendarTimeline. GetToken returns the stored token, but first asks the shared
 * Office365Authentication instance for a silent refresh when expiry is less than five minutes
 * away. It then returns the AccessToken field as it stands after that call.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Linq;

    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            this.ValidUntilUtc = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(
            Microsoft.Identity.Client.AuthenticationResult authResult,
            byte[] serializedTokenCache,
            string serializedTokenCacheFormat)
        {
            // Converted to UTC so the check in GetToken compares like with like against
            // DateTime.UtcNow.
            this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            this.Email = authResult.Account.Username;            
            this.SerializedTokenCache = serializedTokenCache;
            this.AccessToken = authResult.AccessToken;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public async Task<string> GetToken(string[] scopes)
        {
            // Example: a token expiring at 12:03 triggers a refresh when checked at 12:00, because
            // 12:03 is before 12:05.
            if (this.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                await Office365Authentication.Instance.RefreshTokenSilentlyAsync(false, CancellationToken.None).ConfigureAwait(false);
            }
            return this.AccessToken;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // A timestamp that cannot be parsed becomes MinValue, so every later GetToken call
                // asks for a refresh.
                this.ValidUntilUtc = DateTimeOffset.MinValue;
            }
            this.AccessToken = timeline.AccessToken;
            // Each element is cast to byte to rebuild the cache array.
            this.SerializedTokenCache = timeline.SerializedTokenCache
                .Select(a => (byte)a)
                .ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
