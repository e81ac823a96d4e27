using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
            Instance = this;
        }

        public static Office365Authentication Instance { get; private set; }

        private IAccount account;

        public string GetUserGUIDAndMail()
        {
            return account == null ? "" : account.HomeAccountId.ObjectId + "/" + account.Username;
        }

        public string[] GetMSGraphAuthenticationScopes()
        {
            return AuthenticationConstants.GraphScopes;
        }

        private readonly Office365Credentials globalCredentials;
        private byte[] serializedTokenCache;
        private const string msalv3Format = "MsalV3";

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache != null)
            {
                try
                { 
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache);
                }
                catch (Exception ex1)
                {
                    ApplicationLog.WriteError(ex1);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri("http://localhost") // localhost redirect uri is supported for interactive authentication.
                .Build();

            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            AuthenticationResult result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes.AsEnumerable()).ExecuteAsync(cancellationToken);
            globalCredentials.SetGlobalCredentials(result, serializedTokenCache, msalv3Format);
            account = result.Account;
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                serializedTokenCache = globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri("http://localhost").Build();

                app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                AuthenticationResult result = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes.AsEnumerable(), accounts.FirstOrDefault()).ExecuteAsync();
                globalCredentials.SetGlobalCredentials(result, serializedTokenCache, msalv3Format);
                account = result.Account;
            }
            catch (MsalUiRequiredException)
            {
                // Across multiple instances of app, ensures that token is always refreshed on each instance.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                throw;
            }
        }
    }
}
