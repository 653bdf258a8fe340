/*
 * Obtains Microsoft Graph tokens through an MSAL public client, either interactively or silently
 * from a stored token cache, and hands each result to Office365Credentials together with the cache
 * bytes. The serializedTokenCache field carries those bytes between the steps.
 * RefreshTokenSilentlyAsync loads it from the credentials, BeforeAccessNotification loads it into
 * MSAL, and AfterAccessNotification replaces it whenever MSAL changes the cache. If the silent
 * path needs the user to sign in, it falls back to AuthenticateAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    /// <summary>
    /// offline_access asks for a refresh token, which is what lets later silent refreshes work
    /// without a prompt.
    /// </summary>
    public static string[] GraphScopes = { "User.Read", "Calendars.Read", "offline_access", "openid" };
}

public class Office365Authentication
{
    private readonly Office365Credentials globalCredentials;
    private byte[]? serializedTokenCache = null;
    /// <summary>
    /// This label is stored with the bytes so the saved cache's format is recorded; it matches the
    /// SerializeMsalV3 call below.
    /// </summary>
    private const string serializedTokenCacheFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        this.globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

        var result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        globalCredentials.SetGlobalCredentials(result, serializedTokenCache!, serializedTokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        // Loaded before either branch so that BeforeAccessNotification has bytes to restore.
        serializedTokenCache = globalCredentials.SerializedTokenCache;

        try
        {
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Registered before GetAccountsAsync so the stored cache is deserialized first;
            // otherwise no accounts would be found.
            app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            // With no cached account, FirstOrDefault passes null, and MSAL then throws
            // MsalUiRequiredException, which the handler below turns into an interactive sign-in.
            AuthenticationResult authenticationResult = await app
                .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                .ExecuteAsync();

            globalCredentials.SetGlobalCredentials(authenticationResult, serializedTokenCache!, serializedTokenCacheFormat);
        }
        catch (Exception exception)
        {
            // Any other error is only logged, so the credentials stay unchanged and the method
            // returns normally.
            if (exception is MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ApplicationLog.WriteError(exception);
            }
        }
    }

    /// <summary>
    /// Does nothing when no bytes are stored. It tries MSAL v3 first, merging into the cache
    /// without clearing it, then falls back to ADAL v3. If both fail, the errors are logged and the
    /// cache stays as it was.
    /// </summary>
    private void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (serializedTokenCache != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(serializedTokenCache, false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);

                // fallback to ADAL deserialization
                try
                {
                    args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                }
                catch (Exception e2)
                {
                    ApplicationLog.WriteError(e2);
                }
            }
        }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Skipping unchanged accesses keeps the last serialized bytes rather than overwriting them
        // on every read.
        if (args.HasStateChanged)
        {
            serializedTokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
